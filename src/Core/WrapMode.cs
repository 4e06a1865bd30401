namespace LargeFileViewer.Core;

/// <summary>How long lines are wrapped in the text view.</summary>
public enum WrapMode
{
    NoWrap,
    WrapToWindow,
    WrapToColumn,
}
