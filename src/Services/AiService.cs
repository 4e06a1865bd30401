/*
 * Turns the app's AI requests into calls on an injected IAiBackend, each with its own fixed system
 * prompt. The requests are natural language to regex, script generation and repair, questions with
 * or without chat history, streaming chat, log summaries, error analysis, highlight rules and
 * regex explanations. Each non-streaming completion goes through RunLoggedAsync, which logs a
 * start entry, awaits the backend call plus any cleanup, and logs a completed, cancelled or failed
 * entry with elapsed milliseconds. The streaming method does the same logging inline around its
 * enumeration. Regex, script and highlight-rule answers are stripped of code fences and similar
 * wrapping before return; the other answers come back as the backend gave them.
 */
using System.Runtime.CompilerServices;

using LargeFileViewer.Diagnostics;
using LargeFileViewer.Services;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LargeFileViewer.Services
{
    /// <summary>
    /// Provider-agnostic AI service. Wraps an IAiBackend to add domain prompts
    /// (SmartGrep, regex explain, log summary) on top of raw chat completion.
    /// </summary>
    public sealed partial class AiService
    {
        /// <summary>
        /// Set once in the constructor. Every request, availability check and the provider/model
        /// names in each log entry go through this backend.
        /// </summary>
        private readonly IAiBackend _backend;

        /// <summary>
        /// Paired with a user message that ExplainRegexAsync builds as a "Pattern:" line followed
        /// by a "Locale:" line. The locale codes listed here are how the model is told to pick the
        /// reply language.
        /// </summary>
        private const string ExplainRegexSystemPrompt = """
            You are a regex expert assistant.
            Given a regex pattern and a locale code, explain what the pattern matches in 1-2 concise sentences.
            Mention what kinds of strings it matches and give 1-2 concrete examples.
            Reply in the language specified by the locale code (ja=Japanese, en=English, de=German,
            zh-CN=Simplified Chinese, zh-TW=Traditional Chinese, ko=Korean, es=Spanish, ru=Russian).
            Do not repeat the pattern itself. Be practical and direct.
            """;

        /// <summary>
        /// Shared by AskAsync, AskWithHistoryAsync and AskStreamingAsync. The "[Line N]" prefixes
        /// it describes must be added by whoever builds the user text; nothing in this class adds
        /// them.
        /// </summary>
        private const string AskSystemPrompt = """
            You are a helpful assistant for analyzing log files and text data.
            The user may provide text from a file as context. Each line is prefixed with [Line N] where N is the actual line number in the file.
            When answering, reference specific line numbers using the [Line N] format (e.g. "[Line 42] shows that...") so the user can jump to the exact location.
            Answer concisely and in the same language as the user's question.
            If the context contains error messages or stack traces, identify the key lines and explain their likely cause and solution.
            """;

        /// <summary>
        /// No null check is made here, so a null backend only fails on the first call that uses it.
        /// </summary>
        public AiService(IAiBackend backend)
        {
            // Every later member reads this field, and ProviderName and ModelName are read again
            // on each log entry.
            _backend = backend;
        }

        // ── SmartGrep (natural language → regex) ─────────────────────────

        private const string SmartGrepSystemPrompt = """
            You are a regex expert for log file analysis.
            Convert the user's natural language query to a SINGLE regex pattern.
            Reply with ONLY the regex pattern. No explanation. No code block. No quotes.
            The user may write the query in any language — always reply with just the regex.

            Examples:
            User: lines starting with a timestamp
            Assistant: ^\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}

            User: lines containing ERROR or WARN
            Assistant: \b(ERROR|WARN(ING)?)\b

            User: lines with an IP address
            Assistant: \b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b

            User: non-empty lines
            Assistant: \S

            User: HTTP status codes 4xx or 5xx
            Assistant: \b[45]\d{2}\b
            """;

        /// <summary>
        /// The system prompt gives few-shot pairs asking for a bare pattern. The output is still
        /// passed through CleanRegexOutput because a model may wrap the answer anyway.
        /// </summary>
        public async Task<string> SmartGrepAsync(string naturalLanguage, CancellationToken ct = default)
            => await RunLoggedAsync("SmartGrep", naturalLanguage,
                async () =>
                {
                    // The query is trimmed before sending, but the untrimmed text is what
                    // RunLoggedAsync logs as input. A null query throws inside the lambda, so it
                    // is logged as a failure.
                    var raw = await _backend.CompleteAsync(SmartGrepSystemPrompt, naturalLanguage.Trim(), ct);
                    // Reduces the reply to one pattern line. For example,
                    // "```regex\n\bERROR\b\n```" becomes "\bERROR\b", and "\d+\nMatches digits"
                    // becomes "\d+".
                    return CleanRegexOutput(raw);
                });

        // ── Script Generation ─────────────────────────────────────────────

        public async Task<string> GenerateScriptAsync(string description, string locale = "en", CancellationToken ct = default)
            => await RunLoggedAsync("GenerateScript", description,
                async () =>
                {
                    // The system prompt is rebuilt per call because it embeds the locale for
                    // user-visible strings in the generated script.
                    var raw = await _backend.CompleteAsync(BuildScriptGenPrompt(locale), description.Trim(), ct);
                    // Order matters: fences are removed first, then object names matching
                    // "phanta…" followed by a dot are rewritten. For example,
                    // "```js\nphantas.getLine(1);\n```" ends as "galvomex.getLine(1);".
                    return FixApiName(CleanCodeOutput(raw));
                }, LogField.Safe("locale", locale));

        /// <summary>
        /// Sends the failing script and its error back through the same generation prompt, so the
        /// repaired script follows the same API list and locale rule as a fresh one.
        /// </summary>
        public async Task<string> FixScriptAsync(string originalCode, string errorMessage,
                                                  string locale = "en", CancellationToken ct = default)
        {
            // With error "x is undefined" and code "foo(x);", the message reads "The following
            // script produced a runtime error.\nError: x is undefined\n\nPlease fix the
            // script:\nfoo(x);".
            var prompt = $"The following script produced a runtime error.\n" +
                         $"Error: {errorMessage}\n\n" +
                         $"Please fix the script:\n{originalCode}";
            // The whole combined prompt, not just the error text, is passed as the logged input.
            return await RunLoggedAsync("FixScript", prompt,
                async () =>
                {
                    // The prompt is sent as-is, without the Trim that GenerateScriptAsync applies,
                    // so leading or trailing whitespace in the original code reaches the model.
                    var raw = await _backend.CompleteAsync(BuildScriptGenPrompt(locale), prompt, ct);
                    // Gets the same fence stripping and name rewrite as GenerateScriptAsync, so
                    // callers can run either result the same way.
                    return FixApiName(CleanCodeOutput(raw));
                }, LogField.Safe("locale", locale));
        }

        /// <summary>
        /// Single-turn question. The backend task is handed straight to RunLoggedAsync, and the
        /// answer text is returned without any cleanup.
        /// </summary>
        public async Task<string> AskAsync(string userPrompt, CancellationToken ct = default)
            => await RunLoggedAsync("Ask", userPrompt,
                () => _backend.CompleteAsync(AskSystemPrompt, userPrompt, ct));

        /// <summary>
        /// history.Count is read while building the log field, before RunLoggedAsync starts. A null
        /// history therefore throws NullReferenceException directly to the caller, with no log
        /// entry.
        /// </summary>
        public Task<string> AskWithHistoryAsync(IReadOnlyList<ChatMessage> history, string userMessage, CancellationToken ct = default)
            => RunLoggedAsync("AskWithHistory", userMessage,
                () => _backend.CompleteWithHistoryAsync(AskSystemPrompt, history, userMessage, ct),
                LogField.Safe("historyCount", history.Count));

        /// <summary>
        /// ストリーミング補完。チャンクが届くたびに yield する。
        /// 呼び出し元でチャンクを UI スレッドに返して逐次描画する用途。
        /// </summary>
        public async IAsyncEnumerable<string> AskStreamingAsync(
            IReadOnlyList<ChatMessage> history, string userMessage,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            // Because this is an async iterator, the start entry is written only when the caller
            // begins enumerating, not when the method is called. history.Count is read at that
            // point too.
            var startTicks = LogAiStart("AskStreaming" , userMessage, LogField.Safe("historyCount", history.Count));
            // Number of chunks yielded so far; a null chunk is still counted.
            var chunks = 0;
            // Running total of characters across all chunks. Only the count is logged, never the
            // streamed text.
            var result = 0;
            // Stays false unless the backend stream ends on its own. The finally block uses it to
            // tell a normal end from a cancel, an exception or the consumer stopping early.
            var completed = false;

            // try/finally is used without a catch because C# does not allow yield return inside a
            // try that has a catch clause. Failures are therefore logged as "ended before
            // completion" and still propagate to the consumer.
            try
            {
                // The token is passed both to the backend call and through WithCancellation. A
                // backend stream that reads the token from either its argument or the enumerator
                // gets cancelled either way.
                await foreach (var chunk in _backend.StreamWithHistoryAsync(AskSystemPrompt, history, userMessage, ct).WithCancellation(ct))
                {
                    // Null chunks are turned into empty strings, so consumers never receive null.
                    // Such a chunk adds 1 to the chunk count and 0 to the character total.
                    var safe = chunk ?? string.Empty;
                    // Counted before yielding, so a chunk the consumer receives and then breaks on
                    // is still included.
                    chunks++;
                    result += safe.Length;
                    // Each chunk is passed on as soon as it arrives; nothing is buffered or
                    // cleaned, unlike the regex and script results.
                    yield return safe;
                }
                // Reached only when the backend enumerator finishes. A break by the consumer
                // disposes the iterator and jumps to finally with completed still false.
                completed = true;
            }
            finally
            {
                // Runs on every exit path, so one end entry is written per enumeration. For
                // example, three chunks of 5, 0 and 12 characters log chunks 3 and resultChars 17.
                LogAiEnd(
                    completed ? "AskStreaming completed" : "AskStreaming ended before completion",
                    startTicks,
                    LogField.Safe("chunks", chunks),
                    LogField.Safe("resultChars", result),
                    LogField.Safe("completed", completed));
            }
        }

        /// <summary>
        /// The default locale here is "ja", while the regex and script methods default to "en".
        /// </summary>
        public Task<string> SummarizeAsync(string logText, string locale = "ja", CancellationToken ct = default)
        {
            // The locale is sent as a header line in the user message because the fixed system
            // prompt tells the model to read it from there. For example, locale "de" gives
            // "Locale: de\n\n" followed by the log text.
            var userMsg = $"Locale: {locale}\n\n{logText}";
            // Only the raw log text is logged as input, so the log entry has no locale header; the
            // locale goes in its own field.
            return RunLoggedAsync("Summarize", logText,
                () => _backend.CompleteAsync(SummarizeSystemPrompt, userMsg, ct),
                LogField.Safe("locale", locale));
        }

        /// <summary>
        /// Built the same way as SummarizeAsync, with a "Locale:" header above the error text and
        /// the same "ja" default.
        /// </summary>
        public Task<string> AnalyzeErrorAsync(string errorText, string locale = "ja", CancellationToken ct = default)
        {
            // With locale "en" and text "NullReferenceException at Foo()", the model receives
            // "Locale: en\n\nNullReferenceException at Foo()".
            var userMsg = $"Locale: {locale}\n\n{errorText}";
            // The answer is returned untouched. The three-part structure asked for in the system
            // prompt is not checked.
            return RunLoggedAsync("AnalyzeError", errorText,
                () => _backend.CompleteAsync(ErrorAnalysisSystemPrompt, userMsg, ct),
                LogField.Safe("locale", locale));
        }

        // ── Highlight Generation ──────────────────────────────────────────

        private const string SummarizeSystemPrompt = """
            You are a log analysis expert. Summarize the provided log text concisely.
            Include: key events, errors/warnings, patterns, and timeline if timestamps exist.
            Reply in the language specified by the Locale code in the user message.
            Be practical and actionable. Use bullet points.
            """;

        /// <summary>
        /// AnalyzeErrorAsync supplies the locale line this prompt refers to; without it the model
        /// has no locale to follow.
        /// </summary>
        private const string ErrorAnalysisSystemPrompt = """
            You are an expert software engineer and log analyst.
            Analyze the provided error message, exception, or stack trace.
            Explain: (1) likely cause, (2) how to fix it, (3) how to prevent it.
            Reply in the language specified by the Locale code in the user message.
            Be concise and practical.
            """;

        /// <summary>
        /// The object keys listed here are what the deserializer in GenerateHighlightRulesAsync
        /// binds by name, ignoring case. A reply using other key names parses but leaves those
        /// properties at their defaults.
        /// </summary>
        private const string HighlightRuleSystemPrompt = """
            You are a highlight rule generator for a log viewer.
            Return ONLY a valid JSON array. No explanation. No markdown fences.
            Each rule object: {"pattern":"...","fg":"#RRGGBB","bg":"#RRGGBB","regex":bool,"matchCase":bool}
            fg = text color, bg = background color.
            Use high-contrast color pairs. Common log levels:
              ERROR/FATAL → white on red (#FFFFFF / #CC0000)
              WARN        → black on orange (#000000 / #FF8800)
              INFO        → black on light blue (#000000 / #CCE8FF)
              DEBUG       → gray on white (#888888 / #FFFFFF)
            """;

        /// <summary>
        /// Always yields a list. A fenced reply, a literal null or unparsable JSON all end in a
        /// list, empty in the last two cases, so callers need no null check.
        /// </summary>
        public async Task<List<HighlightRuleSpec>> GenerateHighlightRulesAsync(
            string description, CancellationToken ct = default)
            => await RunLoggedAsync("GenerateHighlightRules", description,
                async () =>
                {
                    // The description is trimmed for the model, but the untrimmed text is what
                    // gets logged.
                    var raw = await _backend.CompleteAsync(HighlightRuleSystemPrompt, description.Trim(), ct);
                    // Trimmed before the fence search so that surrounding whitespace does not
                    // reach the deserializer when no fence is found.
                    raw = raw.Trim();
                    // Takes the body of the first fenced block, with an optional lowercase "json"
                    // tag. For example, "```json\n[{\"pattern\":\"ERROR\"}]\n```" yields
                    // "[{\"pattern\":\"ERROR\"}]".
                    var fenceMatch = Regex.Match(raw, @"```(?:json)?\s*\n?([\s\S]*?)\n?```");
                    // Without a fence the whole trimmed reply is parsed as-is.
                    if (fenceMatch.Success)
                        raw = fenceMatch.Groups[1].Value.Trim();
                    // Only deserialization is inside this try. Backend failures and cancellation
                    // from CompleteAsync above still reach RunLoggedAsync's handlers instead of
                    // being turned into an empty list.
                    try
                    {
                        // Case-insensitive matching lets "Pattern" or "FG" bind the same as the
                        // lowercase keys in the prompt.
                        var json = JsonSerializer.Deserialize<List<HighlightRuleSpec>>(raw,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // Deserialize returns null when the reply is the JSON literal null, which
                        // becomes an empty list here.
                        return json ?? new List<HighlightRuleSpec>();
                    }
                    catch (Exception ex)
                    {
                        // This warning is written directly, without the provider and model fields
                        // that BuildAiFields adds to the other entries.
                        GalvomexLog.Warn(GalvomexLogCategory.AI, "ハイライトルールJSONのパース失敗",
                            LogField.Safe("error", ex.Message));
                        // A parse failure counts as success for RunLoggedAsync, which then logs
                        // "completed" with resultCount 0.
                        return new List<HighlightRuleSpec>();
                    }
                });

        /// <summary>
        /// The explanation is returned as plain text with no cleanup, unlike SmartGrepAsync.
        /// </summary>
        public async Task<string> ExplainRegexAsync(string pattern, string locale = "en", CancellationToken ct = default)
        {
            // pattern.Trim() runs before RunLoggedAsync, so a null pattern throws to the caller
            // with no log entry. Pattern "\d+" with locale "en" gives "Pattern: \d+\nLocale: en".
            var userMsg = $"Pattern: {pattern.Trim()}\nLocale: {locale}";
            // The untrimmed pattern is logged as input, and the locale is logged as an extra
            // field.
            return await RunLoggedAsync("ExplainRegex", pattern,
                () => _backend.CompleteAsync(ExplainRegexSystemPrompt, userMsg, ct),
                LogField.Safe("locale", locale));
        }

        /// <summary>
        /// Passed straight to the backend with no logging, unlike the completion methods.
        /// </summary>
        public Task<bool> IsAvailableAsync(CancellationToken ct = default)
            => _backend.IsAvailableAsync(ct);

        /// <summary>
        /// Read from the backend on each access. BuildAiFields reads this and ModelName again for
        /// every log entry.
        /// </summary>
        public string ProviderName => _backend.ProviderName;
        public string ModelName    => _backend.ModelName;

        /// <summary>
        /// Shared wrapper for every non-streaming request. It logs a start entry, awaits action,
        /// and logs exactly one of completed, cancelled or failed before returning or rethrowing.
        /// </summary>
        private async Task<T> RunLoggedAsync<T>(
            string operation,
            string input,
            Func<Task<T>> action,
            params LogField[] extraFields)
        {
            // The returned Stopwatch timestamp is the only state passed between the start entry
            // and whichever end entry follows.
            var startTicks = LogAiStart(operation, input, extraFields);
            try
            {
                // Post-processing inside action, such as regex or code cleanup, runs inside this
                // try, so its exceptions are logged as failures too.
                var result = await action();
                // Logged before returning, so the completed entry's elapsed time includes any
                // cleanup done in action.
                LogAiCompleted(operation, startTicks, result);
                return result;
            }
            catch (OperationCanceledException)
            {
                // This catch must come before the general one because OperationCanceledException
                // derives from Exception. Otherwise cancellations would be logged as failures.
                LogAiEnd($"{operation} cancelled", startTicks, LogField.Safe("cancelled", true));
                // A bare throw rethrows the same exception object, so callers still see the
                // cancellation, with its stack trace preserved.
                throw;
            }
            catch (Exception ex)
            {
                // Two plain fields go to the params overload of BuildAiFields. The entry holds
                // provider, model, operation and elapsedMs along with the exception.
                GalvomexLog.Exception(GalvomexLogCategory.AI, ex, $"{operation} failed",
                    BuildAiFields(
                        LogField.Safe("operation", operation),
                        LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds, 3))));
                // The failure is logged here and then rethrown to the caller; nothing is
                // swallowed.
                throw;
            }
        }

        /// <summary>
        /// Returns the start timestamp for the matching end entry. Every AI operation, streaming or
        /// not, calls this first.
        /// </summary>
        private long LogAiStart(string operation, string input, params LogField[] extraFields)
        {
            // Stopwatch.GetTimestamp is used so elapsed time is later computed by
            // Stopwatch.GetElapsedTime without allocating a Stopwatch.
            var startTicks = Stopwatch.GetTimestamp();
            // Caller-supplied fields such as locale or historyCount come right after provider and
            // model, followed by operation and the input field.
            GalvomexLog.Info(GalvomexLogCategory.AI, $"{operation} starting",
                BuildAiFields(extraFields,
                    LogField.Safe("operation", operation),
                    LogField.TextDigest("input", input)));
            // This raw tick value means nothing on its own; it is only used as the argument to
            // Stopwatch.GetElapsedTime.
            return startTicks;
        }

        /// <summary>
        /// Text results are logged as a digest like the input; other results (the rule list) by
        /// their count.
        /// </summary>
        private void LogAiCompleted<T>(string operation, long startTicks, T result)
            => LogAiEnd($"{operation} completed", startTicks,
                result is string text
                    ? LogField.TextDigest("result", text)
                    : LogField.Safe("resultCount", (result as System.Collections.ICollection)?.Count));

        /// <summary>
        /// Shared end-entry writer for completed, cancelled and streaming outcomes. It always
        /// appends elapsed milliseconds after the caller's fields.
        /// </summary>
        private void LogAiEnd(string message, long startTicks, params LogField[] fields)
        {
            // Elapsed time is rounded to three decimals, so 1234.56789 ms is logged as 1234.568.
            GalvomexLog.Info(GalvomexLogCategory.AI, message,
                BuildAiFields(fields,
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds, 3))));
        }

        /// <summary>
        /// Overload for calls that pass loose fields. It forwards them as the first array with an
        /// empty second array, so the layout matches the two-array overload.
        /// </summary>
        private LogField[] BuildAiFields(params LogField[] fields)
            => BuildAiFields(fields, Array.Empty<LogField>());

        /// <summary>
        /// Overload resolution sends calls whose first argument is already a LogField array here,
        /// with any loose fields after it becoming moreFields.
        /// </summary>
        private LogField[] BuildAiFields(LogField[] fields, params LogField[] moreFields)
        {
            // The size is exact: two fixed fields plus both inputs. For example, one extra field
            // and two trailing fields give an array of 5.
            var all = new LogField[2 + fields.Length + moreFields.Length];
            // Provider and model always sit at indexes 0 and 1, so every entry built here starts
            // with the same two fields.
            all[0] = LogField.Safe("provider", ProviderName);
            all[1] = LogField.Safe("model", ModelName);
            // Caller fields are copied in order starting at index 2.
            Array.Copy(fields, 0, all, 2, fields.Length);
            // The trailing fields go after the caller fields. In the example above, the layout is
            // provider, model, f0, m0, m1.
            Array.Copy(moreFields, 0, all, 2 + fields.Length, moreFields.Length);
            // A new array is returned each call; neither input array is changed.
            return all;
        }

        // Strip possible quotes, backtick, explanation wrapper from model output
        private static string CleanRegexOutput(string raw)
        {
            // Trimming first means the reply can no longer start with a newline, so the first-line
            // cut below only ever shortens it.
            raw = raw.Trim();
            // Remove markdown code fences
            var fenceMatch = Regex.Match(raw, @"```(?:\w+)?\s*\n?([\s\S]*?)\n?```");
            // The fence tag is any word, such as "regex" or "text", and only the first fenced
            // block is kept. Text before or after the fence is dropped.
            if (fenceMatch.Success)
                raw = fenceMatch.Groups[1].Value.Trim();
            // Take only the first line
            var nl = raw.IndexOf('\n');
            // If the model adds an explanation line, everything after the first newline is
            // dropped, so "\bERROR\b\nMatches ERROR" becomes "\bERROR\b". A reply with no newline
            // is returned whole.
            if (nl > 0) raw = raw[..nl].Trim();
            // An empty or whitespace-only reply comes back as an empty string.
            return raw;
        }

        /// <summary>
        /// LLM が存在しない "phanta" を出力することがあるため、Galvomex と正しく置換する。
        /// </summary>
        private static string FixApiName(string code)
            => Regex.Replace(code, @"\bphanta[a-z]*\.", "galvomex.", RegexOptions.IgnoreCase);

        /// <summary>
        /// LLM がコードフェンス付きで返してきた場合も除去する。
        /// </summary>
        private static string CleanCodeOutput(string raw)
        {
            // Trimmed first so that an unfenced script is still returned without surrounding
            // whitespace.
            raw = raw.Trim();
            // ```javascript ... ``` or ``` ... ```
            var m = Regex.Match(raw,
                @"```(?:javascript|js|typescript|ts)?\s*\n([\s\S]*?)\n```",
                RegexOptions.IgnoreCase);
            // The pattern needs a newline after the opening fence and before the closing one. For
            // example, "Here:\n```js\nfoo();\n```" returns "foo();", and any text outside the
            // block is dropped.
            if (m.Success) return m.Groups[1].Value.Trim();
            // Without a matching fence the trimmed reply is returned unchanged, including any
            // stray backticks.
            return raw;
        }

        /// <summary>
        /// The $$ raw string makes {{locale}} the only substitution, so the single braces in the
        /// JavaScript and JSON examples stay literal. The locale is inserted as given, for example
        /// "ko", with no check against the listed codes.
        /// </summary>
        private static string BuildScriptGenPrompt(string locale) => $$"""
            You are a JavaScript code generator for Galvomex file viewer.
            CRITICAL: The API object is called EXACTLY "galvomex" (p-h-a-n-t-i-s).
            Never use "phantas", "phantom", "Galvomex", or any other spelling. Always lowercase "galvomex".
            Return ONLY valid JavaScript code.
            Use proper indentation and line breaks — do NOT compress onto a single line.
            Do NOT add any explanation or comments outside the code.
            Do NOT wrap in markdown fences (```).
            User-visible strings in the generated code (dialog messages, prompts, status bar text, labels)
            must be written in the language for locale "{{locale}}"
            (ja=Japanese, en=English, de=German, zh-CN=Simplified Chinese, zh-TW=Traditional Chinese,
            ko=Korean, es=Spanish, ru=Russian).

            === Available API (use `galvomex.` prefix) ===

            // -- Navigation --
            galvomex.jumpToLine(n)                           // jump to line (1-indexed)
            galvomex.scrollToOffset(offset)                  // scroll to byte offset (preferred over jumpToLine for large files)
            galvomex.firstLine()                             // scroll to top
            galvomex.lastLine()                              // scroll to bottom
            galvomex.scrollLines(delta)                      // scroll by N lines (negative = up)
            galvomex.scrollPages(delta)                      // scroll by N pages
            galvomex.getVisibleLineRange()   → {firstLine, lastLine}
            galvomex.getVisibleOffset()      → number        // byte offset of first visible line
            galvomex.lineToOffset(n)         → number        // line number → byte offset

            // -- Cursor & Selection --
            galvomex.getCursorLine()         → number        // current caret line (1-indexed)
            galvomex.getCursorCol()          → number        // current caret column (1-indexed)
            galvomex.getCursorOffset()       → number        // byte offset of caret line start
            galvomex.getSelectionOffsets()   → {start, end}  // byte offsets of current selection
            galvomex.setCursor(line, col)                    // move caret to line/col (1-indexed)
            galvomex.setCursorAt(lineStartOffset, col)       // same by byte offset — exact on huge files (line numbers are estimates)
            galvomex.cursorUp(n?)            // move caret up N lines (default 1)
            galvomex.cursorDown(n?)          // move caret down N lines
            galvomex.cursorLeft(n?)          // move caret left N chars
            galvomex.cursorRight(n?)         // move caret right N chars
            galvomex.select(sl, sc, el, ec)                  // select range by line/col (1-indexed)
            galvomex.selectAt(sOff, sc, eOff, ec)            // same by byte offsets — prefer this on huge files
            galvomex.selectLine(n)                           // select entire line N
            galvomex.selectCharsFromCursor(n)  // n>0: extend right, n<0: extend left
            galvomex.selectLinesFromCursor(n)  // n>0: extend down, n<0: extend up

            // -- Text Access --
            galvomex.isFileOpen()            → bool          // always check before file-dependent APIs
            galvomex.getLine(n)              → string        // get line text (1-indexed)
            galvomex.getLines(start, end)    → string[]      // get multiple lines [start, end] inclusive
            galvomex.getCurrentLine()        → string        // text of line at cursor
            galvomex.getSelectedText()       → string        // currently selected text (empty if none)
            galvomex.getLineCount()          → number        // total lines (may be approximate for huge files)
            galvomex.isLineCountExact()      → bool          // true once background indexing completes
            galvomex.getFileSize()           → number        // file size in bytes
            galvomex.getFilePath()           → string        // full path of open file
            galvomex.getFileName()           → string        // file name only
            galvomex.getEncoding()           → string        // e.g. "UTF-8", "Shift_JIS"
            galvomex.getLineEnding()         → string        // "CRLF", "LF", or "CR"

            // -- Search Bar --
            galvomex.getSearchPattern()      → string        // current text in the search box
            galvomex.setSearchPattern(pattern)               // set search box text (does not run search)

            // -- In-file Filter (single file) --
            galvomex.runFilter(pattern)                      // run filter panel with pattern (fire-and-forget)
            galvomex.filter(pattern, opts)   → [{lineNumber, offset, text}]  // search and return hits
              opts: { regex: bool,          // default false (fixed string)
                      caseSensitive: bool,  // default false
                      limit: number,        // max results (0 = unlimited)
                      skip: number }        // skip first N matches (for pagination)
            galvomex.showInFilterPanel(lines)                // push result array to filter panel
            galvomex.getFilterResults()      → [{lineNumber, text}]  // last filter panel results
            galvomex.countMatches(pattern, opts) → number    // total character-level match count
            galvomex.countLinesWith(pattern, opts) → number  // number of lines containing pattern
            galvomex.isValidRegex(pattern)   → bool          // validate regex before using

            // -- Multi-file Grep --
            galvomex.grep(folder, pattern, opts) → [{file, line, offset, text}]
              opts: { regex: bool, caseSensitive: bool,
                      filter: "*.log,*.txt",  // comma-separated glob wildcards
                      subdirs: bool,           // recurse into subdirectories (default false)
                      limit: number,           // max results (0 = unlimited)
                      skip: number }           // skip first N results

            // -- Find (single file, positional) --
            galvomex.findNext(pattern, opts) → {line, offset, text} | null  // null if not found
            galvomex.findPrev(pattern, opts) → {line, offset, text} | null
              opts: { regex: bool, caseSensitive: bool }

            // -- HEX View (read-only) --
            galvomex.isHexMode()             → bool          // true when HEX view is active
            galvomex.setHexMode(on)                          // switch between text and HEX view
            galvomex.getHexOffset()          → number        // current scroll position as byte offset
            galvomex.readBytes(offset, len)  → number[]      // read raw bytes (max 1 MB per call)
            galvomex.readBytesAsHex(offset, len) → string    // "FF 00 AB ..." space-separated hex
            galvomex.findBytes(hexPattern, from) → number    // byte-level search; -1 if not found
                                                            // hexPattern: "FF D8 FF" or "FFD8FF"

            // -- HEX Edit Mode --
            // NOTE: write/insert/delete APIs only work while isHexEditMode() is true.
            // The user must have started HEX edit mode manually before running the script.
            galvomex.isHexEditMode()         → bool          // true when HEX edit session is active
            galvomex.getHexSelection()       → {offset, length} | null  // current HEX selection; null if none
            galvomex.selectHexRange(offset, length?)         // scroll to offset and select length bytes (default 1)
            galvomex.writeBytes(offset, data) → bool         // overwrite bytes at offset; data: int[] or "DE AD FF" string
            galvomex.insertBytes(offset, data) → bool        // insert bytes before offset
            galvomex.deleteBytes(offset, count) → bool       // delete count bytes starting at offset
            galvomex.fillHexBytes(offset, count, value) → bool  // fill count bytes with value (0–255)
            galvomex.undoHexEdit()           → bool          // undo the last HEX edit operation
            galvomex.getHexEditChanges()     → [{offset, length, isDelete}]  // all changes in current session
            galvomex.saveFile()              → bool          // save HEX edits to disk and exit edit mode

            // -- CSV Mode --
            galvomex.isCsvMode()             → bool
            galvomex.setCsvMode(on)                          // CSV column view (auto-disables HEX)
            galvomex.getCsvColumnCount()     → number        // number of detected columns (0 if not CSV mode)
            galvomex.getCsvSeparator()       → string        // delimiter character, e.g. ","
            galvomex.getCsvColumnNames()     → string[]      // column names from the first row
            galvomex.getCsvCell(line, col)   → string        // cell value at line/col (both 1-indexed)
            galvomex.parseCsvRow(lineText)   → string[]      // split raw line text into cells

            // -- Mode Switch --
            galvomex.isTailMode()            → bool
            galvomex.setTailMode(on)                         // live tail monitoring
            galvomex.setEncoding(name)                       // e.g. "utf-8", "shift_jis" — reloads file

            // -- Highlight --
            galvomex.addHighlight(pat, fg, bg, regex, matchCase)  // global rule; fg/bg: "#RRGGBB" or color name (bg null = none)
            galvomex.addFileHighlight(pat, fg, bg, regex, matchCase)  // same, but scoped to the current file
            galvomex.clearHighlights()                       // clears every rule (global + file + search)
            galvomex.clearFileHighlights()                   // clears file-scoped rules only
            galvomex.clearGlobalHighlights()                 // clears global rules only

            // -- Log Level Rules --
            galvomex.addLogLevelRule(pattern, fgColor, bgColor, isRegex, fullLine)
            galvomex.clearLogLevelRules()
            galvomex.getLogLevelRules()      → [{pattern, fgColor, bgColor, isRegex, fullLine, enabled}]

            // -- Bookmarks (text mode) --
            galvomex.addBookmark(lineNumber, comment)        // add bookmark at line (1-indexed)
            galvomex.removeBookmark(lineNumber) → bool       // remove bookmark at line; false if none there
            galvomex.removeBookmarkAt(offset)   → bool       // same by byte offset (bookmarks are keyed by offset)
            galvomex.clearBookmarks()                        // remove all bookmarks
            galvomex.getBookmarks()          → [{lineNumber, preview, comment}]

            // -- Folding --
            galvomex.isFolding()             → bool          // true when folding is enabled
            galvomex.setFolding(on)                          // enable/disable folding
            galvomex.collapseAll()                           // collapse every fold (no-op if folding disabled)
            galvomex.expandAll()                             // expand every fold
            galvomex.toggleFold(lineNumber)                  // toggle the fold starting at line (1-indexed)
            galvomex.toggleFoldAt(offset)                    // same by byte offset

            // -- Clipboard --
            galvomex.getClipboard()          → string
            galvomex.setClipboard(text)
            galvomex.copySelection(withLineNumber?) → bool   // copy current selection; false if nothing selected
            galvomex.appendCopySelection(withLineNumber?) → bool  // append selection to clipboard instead of replacing

            // -- Theme & Window --
            galvomex.getTheme()              → string        // preset name or custom name
            galvomex.setTheme(name)                          // "Light","Dark","Solarized","Monokai" etc.
            galvomex.setWindowTitle(title)                   // "" to reset to default

            // -- UI --
            galvomex.message(text)                           // show modal message dialog
            galvomex.confirm(text)           → bool          // show yes/no dialog
            galvomex.prompt(text, default)   → string|null   // show text input dialog (null = cancelled)
            galvomex.selectItem(title, items) → string|null  // dropdown picker; items: string[] (null = cancelled)
            galvomex.setStatusMessage(text)                  // show text in status bar
            galvomex.setProgress(value, max)                 // show "value/max (pct%)" in status bar
                                                            // omit max for plain counter; clear with setStatusMessage("")

            // -- File I/O --
            galvomex.openFile(path)                          // open file in current window
            galvomex.openNewWindow(path)                     // open file in a new window
            galvomex.openFileDialog()        → string|null   // show open dialog; returns path or null
            galvomex.closeFile()
            galvomex.reloadFile()
            galvomex.readTextFile(path, encoding?)  → string  // read any text file; default encoding "utf-8"
            galvomex.writeFile(path, content, encoding?)       // write text file; creates parent dirs if needed
            galvomex.listFiles(folder, filter?, subdirs?)  → string[]  // list files (full paths)
              filter: "*.log,*.txt" (comma-separated wildcards); subdirs default false
            galvomex.getScriptDir()          → string         // directory of the running .js file; "" when called from AI dialog

            // -- Export --
            galvomex.exportText(lines, filePath)             // write string array as plain text
            galvomex.exportCsv(lines, filePath)              // write string array as CSV

            // -- String Transform --
            galvomex.transform(text, type)   → string        // transform and return result (throws on failure)
              type: "base64encode" | "base64decode"
                  | "urlencode"    | "urldecode"
                  | "hexencode"    | "hexdecode"
                  | "toupper"      | "tolower"
                  | "sha256"       | "md5"
                  | "unixdatetime"            // Unix timestamp (seconds) → "YYYY-MM-DD HH:mm:ss UTC"

            // -- Aggregate (line pattern count) --
            galvomex.aggregate(pattern, opts) → [{value, count}]  // count occurrences grouped by matched value
              opts: { regex: bool,            // default false
                      caseSensitive: bool,    // default false
                      group: number,          // 0=whole match, 1+=capture group index (default 0)
                      limit: number }         // max distinct values returned (0=unlimited)
            // Example: aggregate("(ERROR|WARN|INFO)", {regex:true, group:1})
            //   → [{value:"ERROR",count:42},{value:"WARN",count:7},{value:"INFO",count:130}]
            // Example: aggregate("user=(\\w+)", {regex:true, group:1})
            //   → [{value:"alice",count:9},{value:"bob",count:4}]

            // -- Process Metrics --
            galvomex.getCpuUsage()           → number        // Galvomex process CPU % (differential; first call ≈ 0)
            galvomex.getMemoryMB()           → number        // working set in MB
            galvomex.getProcessMetrics()     → {cpuPercent, workingSetMB, privateMB, heapMB,
                                               readBytesPerSec, writeBytesPerSec, threads, handles}

            // -- System --
            galvomex.exec(command, opts)     → string        // run shell command; returns stdout
              opts: { timeout: 30,          // seconds; default 30
                      workdir: "" }         // working directory; default current file's directory
            galvomex.print()                                 // print current view
            galvomex.printPreview()                          // open print preview
            galvomex.exit()                                  // close Galvomex

            === Key Rules ===
            - Always call isFileOpen() before file-dependent APIs; return or show message if false.
            - Prefer scrollToOffset(offset) over jumpToLine(n) when you have a byte offset.
            - For grep results, navigate with: galvomex.openFile(hit.file); galvomex.scrollToOffset(hit.offset);
            - filter() searches the CURRENT open file. grep() searches MULTIPLE files in a folder.
            - findNext/findPrev return null when not found — always null-check before dereferencing.
            - Use getScriptDir() to build paths relative to the script (e.g. getScriptDir() + "\\data.json").
            - Use setProgress() inside long loops; call setStatusMessage("") when done.
            - selectItem() is blocking — use only for short option lists.
            - For very large files, paginate filter()/grep() with limit+skip to avoid memory pressure:
                var PAGE = 5000;
                for (var page = 0; ; page++) {
                    var batch = galvomex.filter("ERROR", { limit: PAGE, skip: page * PAGE });
                    if (batch.length === 0) break;
                    // process batch...
                }
            - Do not use sleep() in tight loops; prefer processing data directly.
            - HEX mode APIs (readBytes, findBytes, etc.) only work when isHexMode() is true.

            === Examples ===

            # Q: Filter error lines and show in panel
            galvomex.runFilter("ERROR");

            # Q: Filter errors with regex, count them, show in panel
            var r = galvomex.filter("ERROR|FATAL", {regex:true});
            galvomex.showInFilterPanel(r);
            galvomex.message("Found: " + r.length);

            # Q: Search all .log files in current folder for ERROR
            var folder = galvomex.getFilePath().replace(/[^\\\/]+$/, "");
            var hits = galvomex.grep(folder, "ERROR", {filter:"*.log", subdirs:false});
            galvomex.message("Hits: " + hits.length);

            # Q: Jump to next occurrence of current line's content
            var kw = galvomex.getCurrentLine().trim();
            var hit = galvomex.findNext(kw);
            if (hit) galvomex.scrollToOffset(hit.offset);

            # Q: Read first 16 bytes as hex
            galvomex.message(galvomex.readBytesAsHex(0, 16));

            # Q: Switch to dark theme
            galvomex.setTheme("Dark");

            # Q: Count ERROR lines vs WARNING lines
            var e = galvomex.countLinesWith("ERROR");
            var w = galvomex.countLinesWith("WARNING");
            galvomex.message("ERROR: " + e + "  WARNING: " + w);

            # Q: Aggregate log levels and show counts
            var counts = galvomex.aggregate("(ERROR|WARN|INFO|DEBUG)", {regex:true, group:1});
            galvomex.message(counts.map(function(r){ return r.value + ": " + r.count; }).join("\n"));

            # Q: Decode a Base64 token in the current selection
            var sel = galvomex.getSelectedText();
            if (sel) galvomex.message(galvomex.transform(sel.trim(), "base64decode"));

            # Q: Convert Unix timestamp on current line to datetime
            var line = galvomex.getCurrentLine().trim();
            galvomex.message(galvomex.transform(line, "unixdatetime"));

            # Q: Let user pick a log level then filter
            var level = galvomex.selectItem("フィルタするレベルを選択", ["ERROR","WARN","INFO","DEBUG"]);
            if (level) galvomex.runFilter(level);

            # Q: Save filtered ERROR lines to a file next to the script
            var lines = galvomex.filter("ERROR");
            var out = galvomex.getScriptDir() + "\\errors.txt";
            galvomex.writeFile(out, lines.map(function(l){ return l.lineNumber + "\t" + l.text; }).join("\n"));
            galvomex.message("Saved " + lines.length + " lines to " + out);

            # Q: Process all .log files in a folder with progress
            var files = galvomex.listFiles("C:\\logs", "*.log");
            for (var i = 0; i < files.length; i++) {
                galvomex.setProgress(i + 1, files.length);
                // ... process files[i] ...
            }
            galvomex.setStatusMessage("");

            # Q: Show file encoding and line ending
            if (!galvomex.isFileOpen()) { galvomex.message("No file open"); }
            else { galvomex.message(galvomex.getEncoding() + " / " + galvomex.getLineEnding()); }
            """;
    }
}
