/*
 * Sends AI requests with retries and turns failures into user-facing messages. Both public methods
 * run the shared SendAsync loop. That loop builds a fresh request for each attempt, retries 429,
 * 503 and 529 replies after a wait from GetRetryWaitSec, and retries connection failures after one
 * second. Other errors go through the Build…Message helpers. SendWithRetryAsync returns the whole
 * body as one string, while StreamLinesWithRetryAsync yields it line by line.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LargeFileViewer.Services;

/// <summary>
/// AI リクエスト送信のリトライ・エラーハンドリング共通処理。
/// OpenAiCompatBackend / ClaudeBackend の両方から呼ばれる。
/// </summary>
internal static class AiRequestHelper
{
    /// <summary>
    /// This counts retries, not attempts, so a request is tried at most three times before the last
    /// error is thrown.
    /// </summary>
    private const int MaxRetries = 2;

    /// <summary>
    /// requestFactory を呼んで HTTP リクエストを送信し、ボディ文字列を返す。
    /// 429 / 503 / 529 はリトライし、それ以外の HTTP エラーは即例外にする。
    /// 各リトライの CancellationTokenSource は finally で確実に Dispose される。
    /// </summary>
    public static async Task<string> SendWithRetryAsync(
        HttpClient              http,
        Func<HttpRequestMessage> requestFactory,
        string                  providerName,
        string                  endpointUrl,
        int                     timeoutSec,
        CancellationToken       ct)
    {
        // SendAsync has read the whole body within the per-try timeout before it returns.
        using var res = await SendAsync(http, requestFactory, providerName, endpointUrl, timeoutSec,
            HttpCompletionOption.ResponseContentRead, ct);
        return await res.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// SendWithRetryAsync for a streamed answer: the same retries and error texts, but the per-try
    /// timeout ends with the response headers, and the body is handed back line by line as it arrives.
    /// </summary>
    public static async IAsyncEnumerable<string> StreamLinesWithRetryAsync(
        HttpClient              http,
        Func<HttpRequestMessage> requestFactory,
        string                  providerName,
        string                  endpointUrl,
        int                     timeoutSec,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // As an async iterator, this sends nothing until the caller starts enumerating. Once the
        // headers arrive, only ct limits how long the stream may run.
        using var res = await SendAsync(http, requestFactory, providerName, endpointUrl, timeoutSec,
            HttpCompletionOption.ResponseHeadersRead, ct);
        // A cancel closes the response, which ends a read still waiting for the next line.
        using var abort  = ct.Register(res.Dispose);
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync());
        while (true)
        {
            string? line;
            // After a cancel has disposed the response, the read fails with an I/O-style error,
            // and the filter rethrows it as OperationCanceledException for ct. A failure without a
            // cancel passes through unchanged.
            try { line = await reader.ReadLineAsync(); }
            catch when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            // A null line marks the end of the body, and leaving the loop disposes the reader, the
            // registration and the response.
            if (line == null) yield break;
            yield return line;
        }
    }

    // The retry loop; a successful response goes back to the caller, who disposes it.
    private static async Task<HttpResponseMessage> SendAsync(
        HttpClient              http,
        Func<HttpRequestMessage> requestFactory,
        string                  providerName,
        string                  endpointUrl,
        int                     timeoutSec,
        HttpCompletionOption    completion,
        CancellationToken       ct)
    {
        int attempt = 0;
        while (true)
        {
            attempt++;
            try
            {
                // リトライごとに個別の CTS を finally で確実に Dispose する
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timer covers sending and, with ResponseContentRead, also reading the body;
                // it is disposed when the try block ends.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));

                // A new request is built on each pass because HttpClient will not send the same
                // HttpRequestMessage twice.
                using var req = requestFactory();
                var res = await http.SendAsync(req, completion, timeoutCts.Token);
                if (res.IsSuccessStatusCode) return res;

                // The using disposes the failed response on every path out of this block, whether
                // the loop continues or throws.
                using var failed = res;
                // The body of an error reply is read so that its detail can feed into the message.
                var body      = await res.Content.ReadAsStringAsync(timeoutCts.Token);

                int code = (int)res.StatusCode;

                // リトライ対象（最大 MaxRetries 回）
                if ((code == 429 || code == 503 || code == 529) && attempt <= MaxRetries)
                {
                    // Example: a 503 on the first try with no Retry-After waits 2 seconds, a
                    // second 503 waits 4, and a third is thrown as the 503 message.
                    int wait = GetRetryWaitSec(res, attempt);
                    // The wait observes only ct, so a cancel here is rethrown unchanged by the
                    // first catch rather than reported as a timeout.
                    await Task.Delay(TimeSpan.FromSeconds(wait), ct);
                    continue;
                }

                // 非リトライ対象または最大リトライ後もエラー
                throw new InvalidOperationException(
                    BuildHttpErrorMessage(providerName, code, body, endpointUrl));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // ユーザーキャンセルはそのまま再スロー
            }
            catch (OperationCanceledException)
            {
                // タイムアウト（サーバー起動中・重い処理など）
                throw new InvalidOperationException(
                    $"{providerName} タイムアウト（{timeoutSec} 秒）。" +
                    $"サーバーが起動しているか、URLを確認してください。\n{endpointUrl}");
            }
            catch (HttpRequestException httpEx)
            {
                if (attempt <= MaxRetries)
                {
                    // The delay runs inside the catch block, so if it is cancelled, its
                    // OperationCanceledException leaves the method directly.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    continue;
                }
                throw new InvalidOperationException(
                    BuildConnectionErrorMessage(endpointUrl, httpEx));
            }
        }
    }

    // ---- Retry-After ヘッダー優先 + バックオフ -------------------------

    private static int GetRetryWaitSec(
        HttpResponseMessage res,
        int attempt)
    {
        // Retry-After: 整数秒
        if (res.Headers.RetryAfter?.Delta is { } delta)
            return Math.Clamp((int)delta.TotalSeconds, 1, 30);

        // Retry-After: 日時文字列
        if (res.Headers.RetryAfter?.Date is { } date)
        {
            // A date already past gives a negative count, which the clamp raises to 1; a date two
            // minutes ahead gives 120, which is cut to 30.
            int wait = (int)(date - DateTimeOffset.UtcNow).TotalSeconds;
            return Math.Clamp(wait, 1, 30);
        }

        // フォールバック: 試行回数 × 2 秒（2 秒 / 4 秒）
        return attempt * 2;
    }

    // ---- エラーメッセージ生成 ------------------------------------------------

    private static string BuildHttpErrorMessage(
        string provider,
        int    code,
        string body,
        string url)
    {
        string detail = ExtractErrorDetail(body);
        return code switch
        {
            400 => $"リクエストエラー（400）: {detail}\n({provider})",
            401 => $"APIキーが無効または未設定です。設定を確認してください。({provider})",
            403 => $"APIアクセスが拒否されました。APIキーと権限を確認してください。({provider})",
            404 => $"エンドポイントが見つかりません（404）。URLを確認してください。\n{url}",
            429 => $"レート制限に達しました（429）。しばらくしてから再試行してください。({provider})",
            500 => $"AIサーバー内部エラー（500）。({provider})\n{detail}",
            503 => $"AIサーバーが過負荷または停止中です（503）。({provider})",
            529 => $"AIサーバーが過負荷です（529）。しばらくしてから再試行してください。({provider})",
            _   => $"{provider} エラー {code}: {detail}",
        };
    }

    private static string BuildConnectionErrorMessage(
        string             url,
        HttpRequestException ex)
    {
        // The category is picked from the exception text, checked in order, so the first matching
        // group wins and an unmatched message is shown as it is.
        string msg = ex.Message;

        if (msg.Contains("refused", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("actively refused", StringComparison.OrdinalIgnoreCase))
            return $"接続が拒否されました。URLとポート番号を確認してください。\n{url}";

        if (msg.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("No such host",             StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("nodename nor servname",    StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("getaddrinfo",              StringComparison.OrdinalIgnoreCase))
            return $"ホスト名を解決できません。URLを確認してください。\n{url}";

        if (msg.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            return $"接続タイムアウト。ネットワークとURLを確認してください。\n{url}";

        return $"接続エラー: {msg}\n{url}";
    }

    private static string ExtractErrorDetail(string body)
    {
        try
        {
            // A parse failure, or a message that is not a string, lands in the empty catch and
            // falls back to the truncated body.
            var        doc  = JsonDocument.Parse(body);
            var        root = doc.RootElement;

            // { "error": { "message": "..." } } または { "error": "..." }
            if (root.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.Object &&
                    err.TryGetProperty("message", out var m))
                    return m.GetString() ?? body;
                if (err.ValueKind == JsonValueKind.String)
                    return err.GetString() ?? body;
            }
        }
        catch { /* JSON パース失敗はボディをそのまま返す */ }

        // Example: a 500-character HTML error page becomes its first 200 characters plus an
        // ellipsis.
        return body.Length <= 200 ? body : body[..200] + "…";
    }
}
