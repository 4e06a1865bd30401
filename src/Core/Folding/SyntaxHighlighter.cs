using System;
using System.Collections.Generic;

namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Per-line syntax colouring for json, xml, html and powershell. Each line is tokenized on its
/// own, so a comment or string spanning lines is coloured only on its first line.
/// </summary>
public static class SyntaxHighlighter
{
    /// <summary>
    /// Case-insensitive, as PowerShell keywords are.
    /// </summary>
    private static readonly HashSet<string> PsKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "begin", "break", "catch", "class", "continue", "data", "do", "dynamicparam", "else", "elseif", "end",
        "enum", "exit", "filter", "finally", "for", "foreach", "function", "if", "in", "param", "process",
        "return", "switch", "throw", "trap", "try", "until", "using", "while"
    };

    public static IReadOnlyList<SyntaxToken> TokenizeLine(string text, string language, long lineNumber)
    {
        var tokens = new List<SyntaxToken>();
        if (string.IsNullOrEmpty(text)) return tokens;
        // Other language names give an empty list.
        switch (language)
        {
            case "json": TokenizeJson(text, lineNumber, tokens); break;
            case "xml":
            case "html": TokenizeXml(text, lineNumber, tokens); break;
            case "powershell": TokenizePowerShell(text, lineNumber, tokens); break;
        }
        return tokens;
    }

    private static void TokenizeJson(string s, long line, List<SyntaxToken> tokens)
    {
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (c == '"')
            {
                // Backslash escapes are skipped. An unclosed string runs to the end of the line.
                i = SkipString(s, i, '"', true);
                // A string followed by ':' is an object key.
                int j = i;
                while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
                Add(tokens, line, start, i, j < s.Length && s[j] == ':' ? TokenKind.Key : TokenKind.StringValue);
            }
            else if (c == '-' || char.IsDigit(c))
            {
                // Letters, '.', '+' and '-' continue the number, so 1e-5 is one token. A lone '-'
                // becomes a one-character number token.
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '.' or '+' or '-')) i++;
                Add(tokens, line, start, i, TokenKind.NumberValue);
            }
            else if (char.IsLetter(c))
            {
                while (i < s.Length && char.IsLetter(s[i])) i++;
                // Other bare words get no token.
                string word = s.Substring(start, i - start);
                if (word is "true" or "false") Add(tokens, line, start, i, TokenKind.BoolValue);
                else if (word == "null") Add(tokens, line, start, i, TokenKind.NullValue);
            }
            else
            {
                // Always advances one character, so whitespace and unknown characters cannot stall
                // the loop.
                i++;
                if (c is '{' or '}' or '[' or ']') Add(tokens, line, start, i, TokenKind.Bracket);
                else if (c is ',' or ':') Add(tokens, line, start, i, TokenKind.Delimiter);
            }
        }
    }

    private static void TokenizeXml(string s, long line, List<SyntaxToken> tokens)
    {
        int i = 0;
        while (i < s.Length)
        {
            int lt = s.IndexOf('<', i);
            if (lt < 0) return;
            // Compares at most the characters left, so "<!-" at the end of a line does not match.
            if (string.CompareOrdinal(s, lt, "<!--", 0, 4) == 0)
            {
                int end = s.IndexOf("-->", lt + 4, StringComparison.Ordinal);
                // An unclosed comment is coloured to the end of the line; its "-->" on a later
                // line is not recognised.
                i = end < 0 ? s.Length : end + 3;
                Add(tokens, line, lt, i, TokenKind.Comment);
                continue;
            }

            // "<", "</", "<?" or "<!" is the bracket; the name after it is the keyword.
            i = lt + 1;
            if (i < s.Length && s[i] is '/' or '?' or '!') i++;
            Add(tokens, line, lt, i, TokenKind.Bracket);
            int nameStart = i;
            while (i < s.Length && IsXmlNameChar(s[i])) i++;
            // Add drops empty ranges, so a '<' followed by a space adds no keyword.
            Add(tokens, line, nameStart, i, TokenKind.Keyword);

            // Attributes up to '>' on this line.
            while (i < s.Length && s[i] != '>')
            {
                char c = s[i];
                int start = i;
                if (c is '"' or '\'')
                {
                    i = SkipString(s, i, c, false);
                    Add(tokens, line, start, i, TokenKind.StringValue);
                }
                else if (IsXmlNameChar(c))
                {
                    while (i < s.Length && IsXmlNameChar(s[i])) i++;
                    Add(tokens, line, start, i, TokenKind.Key);
                }
                else
                {
                    i++;
                    if (c == '=') Add(tokens, line, start, i, TokenKind.Operator);
                    else if (c is '/' or '?') Add(tokens, line, start, i, TokenKind.Bracket);
                }
            }
            // The '>' closes the tag. Text up to the next '<' gets no token.
            if (i < s.Length)
            {
                Add(tokens, line, i, i + 1, TokenKind.Bracket);
                i++;
            }
        }
    }

    private static void TokenizePowerShell(string s, long line, List<SyntaxToken> tokens)
    {
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (c == '#')
            {
                Add(tokens, line, start, s.Length, TokenKind.Comment);
                return;
            }
            if (c is '"' or '\'')
            {
                // SkipString takes a backtick as an escape only in double quotes. Single-quoted
                // text has no escapes.
                i = SkipString(s, i, c, false);
                Add(tokens, line, start, i, TokenKind.StringValue);
            }
            else if (c == '$' && i + 1 < s.Length && (char.IsLetterOrDigit(s[i + 1]) || s[i + 1] is '_' or '{' or ':'))
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or ':')) i++;
                string name = s.Substring(start + 1, i - start - 1);
                // $true, $false and $null in any case are coloured as values, not variables.
                var kind = name.Equals("true", StringComparison.OrdinalIgnoreCase) || name.Equals("false", StringComparison.OrdinalIgnoreCase)
                    ? TokenKind.BoolValue
                    : name.Equals("null", StringComparison.OrdinalIgnoreCase) ? TokenKind.NullValue : TokenKind.Variable;
                Add(tokens, line, start, i, kind);
            }
            else if (c == '-' && i + 1 < s.Length && char.IsLetter(s[i + 1]) && (i == 0 || !char.IsLetterOrDigit(s[i - 1])))
            {
                // -eq, -like, -and ... and parameter names.
                i++;
                while (i < s.Length && char.IsLetterOrDigit(s[i])) i++;
                Add(tokens, line, start, i, TokenKind.Operator);
            }
            else if (char.IsDigit(c))
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                Add(tokens, line, start, i, TokenKind.NumberValue);
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '-' or '.')) i++;
                string word = s.Substring(start, i - start);
                // Verb-Noun names are cmdlets.
                int dash = word.IndexOf('-');
                // The dash must be neither first nor last: "Get-Item" is a cmdlet, "foo-" is not.
                // So no keyword contains a dash.
                if (dash > 0 && dash < word.Length - 1) Add(tokens, line, start, i, TokenKind.Cmdlet);
                else if (PsKeywords.Contains(word)) Add(tokens, line, start, i, TokenKind.Keyword);
            }
            else
            {
                i++;
                if (c is '{' or '}' or '(' or ')' or '[' or ']') Add(tokens, line, start, i, TokenKind.Bracket);
                else if (c is '=' or '|' or '+' or '*' or '/' or '!' or '<' or '>') Add(tokens, line, start, i, TokenKind.Operator);
                else if (c is ',' or ';') Add(tokens, line, start, i, TokenKind.Delimiter);
            }
        }
    }

    /// <summary>Returns the index after the closing quote, or the line length when unclosed.</summary>
    private static int SkipString(string s, int start, char quote, bool backslashEscapes)
    {
        int i = start + 1;
        while (i < s.Length)
        {
            char c = s[i];
            // The step may pass the end of the line. The loop then stops and the line length is
            // returned.
            if (backslashEscapes && c == '\\') { i += 2; continue; }
            // Backtick escapes apply only to double quotes when backslash escapes are off.
            if (c == '`' && quote == '"' && !backslashEscapes) { i += 2; continue; }
            i++;
            if (c == quote) return i;
        }
        return s.Length;
    }

    private static bool IsXmlNameChar(char c) => char.IsLetterOrDigit(c) || c is '-' or '_' or ':' or '.';

    private static void Add(List<SyntaxToken> tokens, long line, int start, int end, TokenKind kind)
    {
        // Empty ranges are dropped, so callers may add without checking lengths.
        if (end > start) tokens.Add(new SyntaxToken(line, start, end - start, kind));
    }
}
