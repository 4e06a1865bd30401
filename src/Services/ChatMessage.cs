namespace LargeFileViewer.Services;

/// <summary>チャットメッセージ（role: "user" | "assistant"）。</summary>
public readonly record struct ChatMessage(string Role, string Content);
