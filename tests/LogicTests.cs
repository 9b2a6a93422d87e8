/*
 * Tests for AppIdentity, which decides whether a running file is a blocked app and lists the
 * places it may be installed; for DnsPacket, which builds and parses single-question queries and
 * writes blocking replies; and for Canonical, which prints JSON in a fixed form and hashes it.
 */
namespace Quanenor.Guard.Tests;

public class LogicTests
{
    /// <summary>
    /// A blocked app with a publisher and no known paths, so signer checks apply.
    /// </summary>
    static readonly FirewallApp Discord = new("discord", "Discord", "discord.exe", Array.Empty<string>(), "Discord Inc.", "app", null);

    [Fact]
    public void AppIdentity_matches_by_file_name_or_original_name_and_the_signer_of_a_published_app()
    {
        // The signer may be a full distinguished name that names the publisher, or the publisher
        // name alone.
        Assert.True(AppIdentity.Matches(Discord, new(@"C:\Apps\Discord.exe", null, "CN=Discord Inc., O=Discord Inc.")));
        // When the file was renamed, the original name still matches, even padded with spaces and
        // without ".exe".
        Assert.True(AppIdentity.Matches(Discord, new(@"C:\Apps\update.exe", "Discord.exe", "Discord Inc.")));
        Assert.True(AppIdentity.Matches(Discord, new(@"C:\Apps\update.exe", " discord ", "Discord Inc.")));
        // A right signer alone is not enough; some name must match too.
        Assert.False(AppIdentity.Matches(Discord, new(@"C:\Apps\update.exe", "Updater", "Discord Inc.")));
        // Once the app has a publisher, a wrong or missing signer fails the match; without a
        // publisher, the name alone suffices.
        Assert.False(AppIdentity.Matches(Discord, new(@"C:\Apps\discord.exe", null, "Someone Else")));
        Assert.False(AppIdentity.Matches(Discord, new(@"C:\Apps\discord.exe", null, null)));
        Assert.True(AppIdentity.Matches(Discord with { Publisher = null }, new(@"C:\Apps\discord.exe", null, null)));
    }

    [Fact]
    public void KnownLocations_joins_each_fragment_to_each_nonempty_root()
    {
        // The empty root is skipped, and "LAD" given again in the last list is used once.
        var found = AppIdentity.KnownLocations("opera.exe", "PF", "", "LAD", new[] { "U1", "LAD" }).ToList();
        var fragments = new[] { @"Opera\opera.exe", @"Programs\Opera\opera.exe", @"Programs\Opera GX\opera.exe" };
        // Roots keep their first-seen order, and each is joined with all three fragments for this
        // exe.
        Assert.Equal(new[] { "PF", "LAD", "U1" }.SelectMany(r => fragments.Select(f => Path.Combine(r, f))), found);
        // An exe without fragments yields no locations, whatever the roots.
        Assert.Empty(AppIdentity.KnownLocations("unknown.exe", "PF", "PF86", "LAD", new[] { "U1" }));
    }

    [Fact]
    public void Dns_query_parses_back_and_odd_packets_are_refused()
    {
        // The parsed question has the name lowercased with the trailing dot dropped, class 1, and
        // an end offset equal to the packet length.
        var q = DnsPacket.Query(0xBEEF, "Example.COM.", DnsPacket.TypeAAAA);
        Assert.Equal(new DnsPacket.Question(0xBEEF, "example.com", DnsPacket.TypeAAAA, 1, q.Length), DnsPacket.Parse(q));
        // 11 bytes is shorter than the 12-byte header, and a packet cut by one byte ends inside
        // the question; both yield null.
        Assert.Null(DnsPacket.Parse(q.AsSpan(0, 11)));
        Assert.Null(DnsPacket.Parse(q.AsSpan(0, q.Length - 1)));
        // Each case copies the query and changes one byte, so only that field differs.
        byte[] With(int at, byte b) { var c = (byte[])q.Clone(); c[at] = b; return c; }
        Assert.Null(DnsPacket.Parse(With(2, 0x81)));   // a response
        Assert.Null(DnsPacket.Parse(With(5, 2)));      // two questions
        Assert.Null(DnsPacket.Parse(With(12, 0xC0)));  // a compression pointer
    }

    [Theory]
    [InlineData(DnsPacket.TypeA, 4)]
    [InlineData(DnsPacket.TypeAAAA, 16)]
    [InlineData(DnsPacket.TypeHTTPS, 0)]
    public void Dns_blocked_answers_a_zero_address_or_no_record(ushort type, int addressLength)
    {
        var query = DnsPacket.Query(7, "ads.example", type);
        var r = DnsPacket.Blocked(query, DnsPacket.Parse(query)!.Value);
        // The header keeps ID 7, sets flags 0x8180 (a response, recursion desired and available),
        // keeps one question, and counts one answer only for A and AAAA.
        Assert.Equal(new byte[] { 0, 7, 0x81, 0x80, 0, 1, 0, (byte)(addressLength > 0 ? 1 : 0), 0, 0, 0, 0 }, r[..12]);
        // The question section is copied unchanged after the header.
        Assert.Equal(query[12..], r[12..query.Length]);
        // For HTTPS no record is added, so the reply is as long as the query.
        if (addressLength == 0) { Assert.Equal(query.Length, r.Length); return; }
        // The answer points with 0xC00C to the name at offset 12, repeats the type, uses class 1
        // and a TTL of 60 seconds, and gives an address length of 4 or 16.
        Assert.Equal(new byte[] { 0xC0, 0x0C, 0, (byte)type, 0, 1, 0, 0, 0, 60, 0, (byte)addressLength }, r[query.Length..(query.Length + 12)]);
        // The address is all zero bytes.
        Assert.Equal(new byte[addressLength], r[(query.Length + 12)..]);
    }

    [Fact]
    public void Canonical_json_sorts_keys_drops_whitespace_and_prints_numbers_and_strings_as_javascript()
    {
        var n = JsonNode.Parse("""{ "b": [1.0, 2.5, -0.125, 1e21, true, null], "a": "q\"\\\n\t\u0001é", "B": {} }""");
        // Keys sort by ordinal order, so "B" comes before "a"; 1.0 prints as 1 and 1e21 as 1e+21;
        // control characters are escaped, while é stays raw.
        Assert.Equal("""{"B":{},"a":"q\"\\\n\t\u0001é","b":[1,2.5,-0.125,1e+21,true,null]}""", Canonical.Json(n));
        // Nodes built in code are sorted the same way.
        Assert.Equal("""{"x":3,"y":"s"}""", Canonical.Json(new JsonObject { ["y"] = "s", ["x"] = 3 }));
        // Sha256Hex gives the lowercase hex of the SHA-256 of the string's bytes, checked against
        // a fixed digest.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Canonical.Sha256Hex("abc"));
    }
}
