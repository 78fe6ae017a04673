/*
 * Validates, parses and rewrites message-of-the-day and announcement messages, and converts one
 * message to and from a line-based text form. TryParse turns command words into a
 * MessageEditRequest, using Number, Version, TryText and TextValid to check each field; every
 * write action must carry a 64-digit hex version. EditAnnouncements applies such a request to an
 * announcement source, but only after ValidateSource reports no problems, and it keeps comment and
 * blank lines. MessageDocument puts one message behind a tab-separated header followed by the
 * words built by Pack, and TryDecode reverses that under the same limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalraRia.Thing.Communication;

public static class MessageEditing {
    /// <summary>
    /// Writes no byte order mark and throws on invalid data, so Pack rejects lone surrogates and
    /// TryText rejects bytes that are not valid UTF-8.
    /// </summary>
    private static readonly UTF8Encoding utf8 = new(false, true);
    public const int MaxEntries = 1000;
    public const int ChunkBytes = 700;

    public static bool Version(string? value) =>
        value != null && value.Length == 64 && value.All(c =>
            c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
    /// <summary>
    /// Checks the length before trimming. Text must be non-blank unless empty is set. CR and LF are
    /// allowed only when motd is set, and tab is the only other control character allowed.
    /// </summary>
    public static bool TextValid(string? text, bool motd, bool empty = false) =>
        text != null && text.Length <= 500 &&
        (empty || text.Trim().Length > 0) && (motd || text.IndexOfAny(new[] { '\r', '\n' }) < 0) &&
        !text.Any(c => char.IsControl(c) && c is not '\r' and not '\n' and not '\t');
    /// <summary>
    /// 500 characters encode to at most 1500 UTF-8 bytes, which is 2000 base64 characters, so there
    /// are at most three 700-character chunks after the marker. Example: 500 ASCII characters give
    /// 668 base64 characters, which is one chunk.
    /// </summary>
    public static IReadOnlyList<string> Pack(string text) {
        if (text == null || text.Length > 500)
            throw new ArgumentException("Message too long.");
        string base64 = Convert.ToBase64String(utf8.GetBytes(text));
        var words = new List<string> { "--utf8" };
        for (int position = 0; position < base64.Length; position += ChunkBytes)
            words.Add(base64.Substring(position, Math.Min(ChunkBytes, base64.Length - position)));
        // Empty text gives empty base64, so an empty chunk keeps one word after the marker, as
        // TryText requires.
        if (base64.Length == 0) words.Add("");
        return words;
    }
    /// <summary>Decodes base64 UTF-8 chunks after a --utf8 marker; otherwise joins the remaining words with spaces.</summary>
    public static bool TryText(IReadOnlyList<string> args, int start, out string text) {
        text = "";
        if (start >= args.Count) return false;
        try {
            if (args[start] == "--utf8") {
                // Accepts the marker plus one to four chunks; bad base64 or invalid UTF-8 throws
                // into the catch, which returns false.
                if (args.Count - start is < 2 or > 5) return false;
                text = utf8.GetString(Convert.FromBase64String(string.Concat(args.Skip(start + 1))));
            } else text = string.Join(" ", args.Skip(start));
            return text.Length <= 500;
        } catch { return false; }
    }
    /// <summary>
    /// Reads words by position: the kind, the action, the version hash, then an index, minutes and
    /// text as the action needs. Example: announce add, a hash, 30, hello world gives minutes 30
    /// and the text hello world.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out MessageEditRequest? request) {
        request = null;
        if (args.Count == 0) return false;
        string kind = args[0].ToLowerInvariant();
        if (kind is not ("motd" or "announce")) return false;
        // A missing action defaults to get for motd and to list for announce.
        string action = args.Count > 1 ? args[1].ToLowerInvariant() :
            kind == "motd" ? "get" : "list";
        if (kind == "motd" && action == "get" && args.Count <= 2) {
            request = new MessageEditRequest(kind, action, "", 0, 0, "");
            return true;
        }
        if (kind == "announce" && action is "list" or "get") {
            if (action == "list" && args.Count <= 2) {
                request = new MessageEditRequest(kind, action, "", 0, 0, "");
                return true;
            }
            // The assignment inside the condition sets request only when the index parsed; the
            // null test after it always holds.
            return args.Count == 3 && Number(args[2], 0, 999, out int readIndex) &&
                (request = new MessageEditRequest(kind, action, "", readIndex, 0, "")) != null;
        }
        // Every action that reaches this point is a write and needs the version in the third word;
        // a motd get with extra words also gets here and then fails the set check.
        if (args.Count < 3 || !Version(args[2])) return false;
        if (action == "clear" && args.Count == 3) {
            request = new MessageEditRequest(kind, action, args[2], 0, 0, "");
            return true;
        }
        if (kind == "motd") {
            // Only motd text may span lines; the stored text is trimmed after it passes
            // validation.
            if (action != "set" || !TryText(args, 3, out string motd) || !TextValid(motd, true))
                return false;
            request = new MessageEditRequest(kind, action, args[2], 0, 0, motd!.Trim());
            return true;
        }
        if (action == "remove" && args.Count == 4 && Number(args[3], 0, 999, out int removeIndex)) {
            request = new MessageEditRequest(kind, action, args[2], removeIndex, 0, "");
            return true;
        }
        // For add, the minutes are at word 3 and the text starts at word 4; set moves both one
        // word right to make room for the index, so it needs at least six words.
        int index = 0, position = 3;
        if (action == "set") {
            if (args.Count < 6 || !Number(args[3], 0, 999, out index)) return false;
            position = 4;
        } else if (action != "add") return false;
        // The position + 1 check makes sure at least one text word follows the minutes.
        if (args.Count <= position + 1 || !Number(args[position], 1, Announcements.MaxMinutes, out int minutes) ||
            !TryText(args, position + 1, out string text) || !TextValid(text, false))
            return false;
        request = new MessageEditRequest(kind, action, args[2], index, minutes, text.Trim());
        return true;
    }
    /// <summary>
    /// NumberStyles.None allows digits only, so signs, spaces and separators fail; both bounds are
    /// inclusive.
    /// </summary>
    private static bool Number(string value, int min, int max, out int number) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
        number >= min && number <= max;
    /// <summary>Returns announcement source violations without changing dash-separated lines.</summary>
    public static IReadOnlyList<string> ValidateSource(string source) {
        // Size is counted in UTF-8 bytes and capped at 1 MiB; an oversized source returns only
        // this one problem and is not parsed.
        if (source == null || Encoding.UTF8.GetByteCount(source) > 1024 * 1024)
            return new[] { "AnnouncementSourceTooLarge" };
        var announcements = Announcements.Parse(source);
        var problems = announcements.Problems.ToList();
        if (announcements.Entries.Count > MaxEntries) problems.Add("TooManyAnnouncements");
        // Strips the dash and one pair of matching quotes from each dash line, then measures the
        // trimmed text after the first pipe against Announcements.MaxText.
        foreach (string raw in source.Split('\n').Select(value => value.Trim())
            .Where(value => value.StartsWith("-", StringComparison.Ordinal))) {
            string value = raw.Substring(1).Trim();
            if (value.Length >= 2 && value[0] is '"' or '\'' && value[^1] == value[0])
                value = value.Substring(1, value.Length - 2);
            int split = value.IndexOf('|');
            if (split >= 0 && value.Substring(split + 1).Trim().Length > Announcements.MaxText)
                problems.Add("AnnouncementTextTooLong");
        }
        return problems;
    }

    /// <summary>Edits non-blank, non-comment lines while preserving comments and blank lines.</summary>
    public static string EditAnnouncements(string source, MessageEditRequest request) {
        if (request.Verb != "announce" || !request.Writes ||
            Encoding.UTF8.GetByteCount(source) > 1024 * 1024)
            throw new ArgumentException("Invalid announcement edit.");
        // A malformed source throws FormatException, while a bad request or size throws
        // ArgumentException.
        if (ValidateSource(source).Count != 0) throw new FormatException("Malformed announcements.");
        // Splitting on LF leaves any CR at the end of each line, so joining with LF at the end
        // restores the original line endings.
        string newline = source.Contains("\r\n") ? "\r\n" : "\n";
        var lines = source.Split('\n').ToList();
        // Maps an entry number to a line index: entry n is the nth line that is not blank and does
        // not start with # after leading whitespace.
        int[] entries = lines.Select((line, at) => (line, at))
            .Where(p => p.line.Trim().Length > 0 && !p.line.TrimStart().StartsWith("#", StringComparison.Ordinal))
            .Select(p => p.at).ToArray();
        string Entry() => "- " + request.Minutes.ToString(CultureInfo.InvariantCulture) + "|" + request.Text +
            (newline == "\r\n" ? "\r" : "");
        switch (request.Action) {
            case "add":
                if (entries.Length >= MaxEntries) throw new ArgumentException("Too many announcements.");
                if (source.Length == 0) return Entry().TrimEnd('\r') + newline;
                // Add always appends, adding a line break first if the source lacks a final one.
                // Example: source "- 5|hi" with minutes 10 and text yo becomes "- 5|hi", LF, "-
                // 10|yo", LF.
                return source + (source.EndsWith("\n", StringComparison.Ordinal) ? "" : newline) + Entry().TrimEnd('\r') + newline;
            case "set":
                if (request.Index >= entries.Length) throw new ArgumentException("Missing announcement.");
                int at = entries[request.Index]; string old = lines[at];
                // Keeps the replaced line's trailing CR so that line keeps its CRLF ending.
                lines[at] = Entry().TrimEnd('\r') + (old.EndsWith("\r", StringComparison.Ordinal) ? "\r" : "");
                break;
            case "remove":
                if (request.Index >= entries.Length) throw new ArgumentException("Missing announcement.");
                lines.RemoveAt(entries[request.Index]); break;
            case "clear":
                // Removes from the highest index down so the lower positions stay valid; comment
                // and blank lines remain.
                foreach (int position in entries.Reverse()) lines.RemoveAt(position); break;
            default: throw new ArgumentException("Invalid announcement action.");
        }
        return string.Join("\n", lines);
    }
}
/// <summary>Versioned message document encoded as a tab-separated header followed by packed text.</summary>
public sealed class MessageDocument {
    public MessageDocument(string kind, string version, int index, int minutes, string text) =>
        (Kind, Version, Index, Minutes, Text) = (kind, version, index, minutes, text);
    public string Kind { get; } public string Version { get; } public int Index { get; }
    public int Minutes { get; } public string Text { get; }
    /// <summary>
    /// Only the kind and version are checked here; the header line is followed by the Pack words as
    /// separate lines.
    /// </summary>
    public IReadOnlyList<string> Encode() {
        if (!MessageEditing.Version(Version) || Kind is not ("motd" or "announce"))
            throw new ArgumentException("Invalid message document.");
        return new[] { "THING_MESSAGE\t" + Kind + "\t" + Version + "\t" +
            Index.ToString(CultureInfo.InvariantCulture) + "\t" +
            Minutes.ToString(CultureInfo.InvariantCulture) }.Concat(MessageEditing.Pack(Text)).ToArray();
    }
    public static bool TryDecode(IReadOnlyList<string> lines, out MessageDocument? document) {
        document = null;
        // Needs three to six lines: the header, the --utf8 marker and one to four chunks, which is
        // the range TryText accepts.
        if (lines.Count is < 3 or > 6) return false;
        string[] head = lines[0].Split('\t');
        // The index must be 0 to 999. A motd needs minutes 0 and may be empty or span lines. An
        // announce needs minutes from 1 to Announcements.MaxMinutes and non-blank single-line
        // text.
        if (head.Length != 5 || head[0] != "THING_MESSAGE" || head[1] is not ("motd" or "announce") ||
            !MessageEditing.Version(head[2]) || !int.TryParse(head[3], NumberStyles.None,
                CultureInfo.InvariantCulture, out int index) || index is < 0 or >= 1000 ||
            !int.TryParse(head[4], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes) ||
            (head[1] == "motd" ? minutes != 0 : minutes is < 1 or > Announcements.MaxMinutes) ||
            lines[1] != "--utf8" || !MessageEditing.TryText(lines, 1, out string text) ||
            !MessageEditing.TextValid(text, head[1] == "motd", head[1] == "motd")) return false;
        document = new MessageDocument(head[1], head[2], index, minutes, text);
        return true;
    }
}
