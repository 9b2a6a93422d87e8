using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quanenor.Guard.Core;

/// An app on the firewall blocklist, as the policy payload lists it: its id, name, executable, known paths,
/// publisher, kind and category. The blocklist is on unless the policy turns it off explicitly.

public sealed record FirewallApp(
    string Id, string DisplayName, string Exe, IReadOnlyList<string> Paths,
    string? Publisher, string Kind, string? Category)
{
    /// <summary>
    /// No appFirewall object means off, with an empty list. Once the object is present, the
    /// blocklist is on unless "enabled" is false.
    /// </summary>
    public static (bool Enabled, List<FirewallApp> Blocked) From(JsonObject? payload)
    {
        var ctl = payload?["controls"]?["appFirewall"] as JsonObject;
        if (ctl is null) return (false, new());
        // Entries that are not objects are skipped, and so are entries whose exe does not end in
        // ".exe", such as a package name. Exe is lowercased for matching; the display name falls
        // back to exe as written.
        var blocked = (ctl["blockedApps"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(a => new FirewallApp(
                (string?)a["id"] ?? "",
                (string?)a["displayName"] ?? (string?)a["exe"] ?? "",
                ((string?)a["exe"] ?? "").ToLowerInvariant(),
                (a["paths"] as JsonArray ?? new JsonArray()).Select(x => (string?)x).OfType<string>().ToList(),
                (string?)a["publisher"],
                (string?)a["kind"] ?? "app",
                (string?)a["category"]))
            // Quanenor itself is never blocked: the blocklist is just a denylist of programs, so adding the guard's
            // own executable would be enough to lock the user out of the tool that unblocks things.
            .Where(a => a.Exe.EndsWith(".exe") && !Evaluator.IsQuanenor(a.Exe))
            .ToList();
        return ((bool?)ctl["enabled"] != false, blocked);
    }
}

/// What the companion can establish about a file on disk: the name in its version resource (which is
/// what the app calls itself, and survives a rename to "update.exe"), and who signed it.
public sealed record ExeFacts(string Path, string? OriginalFilename, string? Signer);

public static class AppIdentity
{
    /// A file is the app when its file name, or the name in its version resource, is the app's executable,
    /// and, where the app has a publisher, the file's signer names that publisher.
    public static bool Matches(FirewallApp app, ExeFacts f)
    {
        // Backslashes become slashes so the file name is found the same way on any platform.
        var name = Path.GetFileName(f.Path.Replace('\\', '/')).ToLowerInvariant();
        // A renamed file: the version resource names the app even when the file name does not.
        var original = f.OriginalFilename?.Trim().ToLowerInvariant();
        // The version name counts with or without the extension: "Discord" matches "discord.exe".
        if (name != app.Exe && original != app.Exe && (original is null || original + ".exe" != app.Exe)) return false;
        // An app without a known publisher is matched by name alone; otherwise an unsigned file is not the app.
        if (string.IsNullOrWhiteSpace(app.Publisher)) return true;
        // The signer only has to contain the publisher, ignoring case: "Valve Corp." matches
        // "Valve".
        return f.Signer is not null && f.Signer.Contains(app.Publisher!, StringComparison.OrdinalIgnoreCase);
    }

    /// Where each known app is installed, as path fragments joined to every root, per-machine and per-user.
    public static IEnumerable<string> KnownLocations(
        string exe, string programFiles, string programFilesX86, string localAppData,
        IEnumerable<string> userLocalAppData)
    {
        // Fragments are relative to each root; an exe not listed here yields no locations.
        var rel = exe switch
        {
            "chrome.exe" => new[] { @"Google\Chrome\Application\chrome.exe" },
            "msedge.exe" => new[] { @"Microsoft\Edge\Application\msedge.exe" },
            "firefox.exe" => new[] { @"Mozilla Firefox\firefox.exe" },
            "brave.exe" => new[] { @"BraveSoftware\Brave-Browser\Application\brave.exe" },
            "opera.exe" => new[] { @"Opera\opera.exe", @"Programs\Opera\opera.exe", @"Programs\Opera GX\opera.exe" },
            "vivaldi.exe" => new[] { @"Vivaldi\Application\vivaldi.exe" },
            "discord.exe" => new[] { @"Discord\Update.exe" },
            "steam.exe" => new[] { @"Steam\steam.exe" },
            "epicgameslauncher.exe" => new[] { @"Epic Games\Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe" },
            "robloxplayerbeta.exe" => new[] { @"Roblox\Versions" },
            _ => Array.Empty<string>(),
        };
        // Empty roots are skipped and duplicate roots merged by case-sensitive comparison. Paths
        // are produced whether or not they exist: three roots plus two users, with Opera's three
        // fragments, give 15 paths.
        foreach (var root in new[] { programFiles, programFilesX86, localAppData }
                     .Concat(userLocalAppData).Where(r => !string.IsNullOrEmpty(r)).Distinct())
            foreach (var r in rel)
                yield return Path.Combine(root, r);
    }
}

public static class DnsPacket
{
    public const ushort TypeA = 1, TypeAAAA = 28, TypeHTTPS = 65;

    /// <summary>
    /// End is the offset just past QTYPE and QCLASS, so query[..End] is the header plus the
    /// question.
    /// </summary>
    public readonly record struct Question(ushort Id, string Name, ushort Type, ushort Class, int End);

    public static Question? Parse(ReadOnlySpan<byte> q)
    {
        // A DNS header is always 12 bytes.
        if (q.Length < 12) return null;
        var id = BinaryPrimitives.ReadUInt16BigEndian(q);
        if ((BinaryPrimitives.ReadUInt16BigEndian(q[2..]) & 0x8000) != 0) return null;    // a response
        // QDCOUNT must be exactly 1.
        if (BinaryPrimitives.ReadUInt16BigEndian(q[4..]) != 1) return null;              // one question
        int i = 12;
        var name = new StringBuilder();
        while (true)
        {
            if (i >= q.Length) return null;
            int len = q[i++];
            if (len == 0) break;
            if ((len & 0xC0) != 0 || i + len > q.Length || name.Length + len > 253) return null;               // never expected in a question
            if (name.Length > 0) name.Append('.');
            // Labels are lowercased, so names compare case-insensitively.
            name.Append(Encoding.ASCII.GetString(q.Slice(i, len)).ToLowerInvariant());
            i += len;
        }
        // QTYPE and QCLASS need four more bytes.
        if (i + 4 > q.Length) return null;
        return new Question(id, name.ToString(),
            BinaryPrimitives.ReadUInt16BigEndian(q[i..]),
            BinaryPrimitives.ReadUInt16BigEndian(q[(i + 2)..]), i + 4);
    }

    /// The answer for a refused name: the query echoed back with QR set; an A or AAAA question gets one
    /// all-zero address behind a pointer to the name, any other type gets no answer records.
    public static byte[] Blocked(ReadOnlySpan<byte> query, Question q)
    {
        byte[]? answer = q.Type switch { TypeA => new byte[4], TypeAAAA => new byte[16], _ => null };
        // Only the header and question are copied. Any records after them, such as an EDNS OPT
        // record, are dropped, which is why the section counts are rewritten below.
        var head = query[..q.End].ToArray();
        // An answer adds a 12-byte record header plus the address: 16 bytes in all for A, 28 for
        // AAAA.
        var r = new byte[head.Length + (answer is null ? 0 : 12 + answer.Length)];
        head.CopyTo(r, 0);
        // Sets QR, keeps opcode and RD, and clears AA and TC.
        r[2] = (byte)(0x80 | (head[2] & 0x79));
        // RA set and RCODE 0 (no error): the name gets an answer rather than a protocol-level
        // refusal.
        r[3] = 0x80;
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(6), (ushort)(answer is null ? 0 : 1));   // ANCOUNT
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(8), 0);                                    // NSCOUNT
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(10), 0);                                   // ARCOUNT
        if (answer is not null)
        {
            var o = r.AsSpan(head.Length);
            o[0] = 0xC0; o[1] = 0x0C;                       // pointer to the question name
            BinaryPrimitives.WriteUInt16BigEndian(o[2..], q.Type);
            // Class IN.
            BinaryPrimitives.WriteUInt16BigEndian(o[4..], 1);
            // A TTL of 60 seconds lets caches keep the block for up to a minute.
            BinaryPrimitives.WriteUInt32BigEndian(o[6..], 60);
            BinaryPrimitives.WriteUInt16BigEndian(o[10..], (ushort)answer.Length);
            answer.CopyTo(o[12..]);
        }
        return r;
    }

    /// A single-question query with the class IN, for the resolver.
    public static byte[] Query(ushort id, string name, ushort type = TypeA)
    {
        var m = new MemoryStream();
        var h = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(h, id);
        h[2] = 0x01;                                        // RD
        // QDCOUNT is 1; the other counts stay zero.
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(4), 1);
        m.Write(h);
        // A trailing dot is dropped, so "a.b." and "a.b" encode alike. Each label is written as
        // its length followed by its ASCII bytes.
        foreach (var label in name.TrimEnd('.').Split('.'))
        { m.WriteByte((byte)label.Length); m.Write(Encoding.ASCII.GetBytes(label)); }
        m.WriteByte(0);
        var t = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(t, type);
        // Class IN.
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), 1);
        m.Write(t);
        return m.ToArray();
    }
}

/// The canonical byte form that is hashed: object keys sorted by ordinal comparison, no whitespace,
/// and numbers printed the way ECMAScript prints them.
public static class Canonical
{
    public static string Json(JsonNode? n) { var sb = new StringBuilder(); Write(sb, n); return sb.ToString(); }

    static void Write(StringBuilder sb, JsonNode? n)
    {
        switch (n)
        {
            case null: sb.Append("null"); return;
            case JsonObject o:
                sb.Append('{');
                bool first = true;
                // Keys are sorted by ordinal comparison, so the hash depends neither on insertion
                // order nor on the current culture.
                foreach (var kv in o.OrderBy(k => k.Key, StringComparer.Ordinal))
                { if (!first) sb.Append(','); first = false; Str(sb, kv.Key); sb.Append(':'); Write(sb, kv.Value); }
                sb.Append('}');
                break;
            case JsonArray a:
                sb.Append('[');
                // Array order is kept because it is part of the data.
                for (int i = 0; i < a.Count; i++) { if (i > 0) sb.Append(','); Write(sb, a[i]); }
                sb.Append(']');
                break;
            case JsonValue v:
                if (v.TryGetValue<JsonElement>(out var e))
                    switch (e.ValueKind)
                    {
                        case JsonValueKind.String: Str(sb, e.GetString()); break;
                        case JsonValueKind.True: sb.Append("true"); break;
                        case JsonValueKind.False: sb.Append("false"); break;
                        case JsonValueKind.Null: sb.Append("null"); break;
                        // Every number goes through double, so 2 and 2.0 both print as "2" and
                        // hash alike.
                        case JsonValueKind.Number: sb.Append(Num(e.GetDouble())); break;
                        default: sb.Append(e.GetRawText()); break;
                    }
                else if (v.TryGetValue(out string? s)) Str(sb, s);
                else if (v.TryGetValue(out bool b)) sb.Append(b ? "true" : "false");
                else if (v.TryGetValue(out double d)) sb.Append(Num(d));
                else if (v.TryGetValue(out long l)) sb.Append(l.ToString(CultureInfo.InvariantCulture));
                else if (v.TryGetValue(out int i)) sb.Append(i.ToString(CultureInfo.InvariantCulture));
                else sb.Append(v.ToJsonString());
                break;
        }
    }

    // ECMAScript-style number printing: non-finite values become null, integral values print without a fraction,
    // everything else in round-trip form with a lowercase exponent.
    public static string Num(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
        // Integral values print without a fraction: 3.0 → "3", and -0.0 → "0".
        if (d == Math.Floor(d) && Math.Abs(d) < 1e21) return ((long)d).ToString(CultureInfo.InvariantCulture);
        return d.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");
    }

    // JSON.stringify escaping: \" \\ \n \r \t \b \f \u00xx for other controls, everything else verbatim.
    static void Str(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default: if (c < 0x20) sb.Append($"\\u{(int)c:x4}"); else sb.Append(c); break;
            }
        sb.Append('"');
    }

    /// <summary>
    /// Hashes the UTF-8 bytes; the result is 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Hex(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();   // lowercase hex
}
