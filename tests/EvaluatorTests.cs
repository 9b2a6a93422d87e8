/*
 * Tests for Evaluator.Evaluate, which takes a policy payload, an app path or package name, the
 * current time, the minutes that app has run today and the minutes of screen time today, and
 * returns a Verdict of Allowed plus a reason code. Each test builds a policy from raw JSON with
 * the helpers below and checks the reason at a fixed Monday 10:00 at +5:30 unless it passes
 * another instant. The tests cover the guard's own and always-allowed apps, device lock, downtime,
 * block and gate rules with grants, schedules and caps, default block, and local-time conversion.
 */
namespace Quanenor.Guard.Tests;

public class EvaluatorTests
{
    // 2026-01-05 is a Monday; the policies below are in Asia/Kolkata (UTC+5:30).
    static DateTimeOffset Ist(int day, int hour, int minute = 0) => new DateTimeOffset(2026, 1, day, hour, minute, 0, TimeSpan.FromHours(5.5));
    /// <summary>
    /// 10:00 at +5:30 is 04:30 UTC, between the 04:00Z and 05:00Z ends used by the lock and grant
    /// tests below.
    /// </summary>
    static readonly DateTimeOffset Mon10 = Ist(5, 10);

    static JsonObject Policy(string json) => JsonNode.Parse(json)!.AsObject();
    /// <summary>
    /// The $$$ raw string needs {{{ }}} to interpolate, so single braces stay literal JSON; the
    /// result is the targetApp object naming an exe.
    /// </summary>
    static string Exe(string v) => $$$"""{"windows":{"kind":"exe","value":"{{{v}}}"}}""";
    /// <summary>
    /// Defaults to Mon10 and zero minutes, and keeps only the reason code.
    /// </summary>
    static string Reason(JsonObject p, string app, DateTimeOffset? now = null, int appMin = 0, int totalMin = 0) =>
        Evaluator.Evaluate(p, app, now ?? Mon10, appMin, totalMin).Reason;

    [Fact]
    public void Evaluate_blocks_an_app_the_policy_blocks_and_allows_the_rest()
    {
        var p = Policy($$$"""{"timezone":"Asia/Kolkata","appRules":[{"targetApp":{{{Exe("game.exe")}}},"mode":"block"}]}""");
        // Matching ignores case and the folder: the full path ending in GAME.exe hits the rule
        // written as game.exe.
        Assert.Equal(new Verdict(false, "blocked"), Evaluator.Evaluate(p, @"C:\Games\GAME.exe", Mon10, 0, 0));
        Assert.Equal(new Verdict(true, "allowed"), Evaluator.Evaluate(p, "notepad.exe", Mon10, 0, 0));
    }

    [Fact]
    public void Quanenor_and_always_allowed_apps_pass_even_a_lock()
    {
        var p = Policy("""{"controls":{"deviceLock":{"locked":true}}}""");
        // The guard's own tray executable is let through even though the device is locked.
        Assert.Equal("always_allowed", Reason(p, @"C:\Program Files\Quanenor\quanenor-windows-tray.exe"));
        // The optional last argument is a set of always-allowed file names, matched here against a
        // full path with different case.
        Assert.True(Evaluator.Evaluate(p, @"C:\x\Calc.exe", Mon10, 0, 0, new HashSet<string> { "calc.exe" }).Allowed);
        Assert.Equal("lock", Reason(p, "notepad.exe"));
    }

    [Fact]
    public void Device_lock_holds_until_its_end()
    {
        // The space before the last brace is only JSON whitespace.
        JsonObject Lock(string until) => Policy($$$"""{"controls":{"deviceLock":{"locked":true,"until":"{{{until}}}"}} }""");
        // At 04:30Z a lock until 05:00Z still holds, while one until 04:00Z has ended.
        Assert.True(Evaluator.LockActive(Lock("2026-01-05T05:00:00Z"), Mon10));
        Assert.False(Evaluator.LockActive(Lock("2026-01-05T04:00:00Z"), Mon10));
        Assert.False(Evaluator.LockActive(Policy("""{"controls":{"deviceLock":{"locked":false}}}"""), Mon10));
        // An ended lock no longer blocks, so notepad falls through to allowed.
        Assert.Equal("allowed", Reason(Lock("2026-01-05T04:00:00Z"), "notepad.exe"));
    }

    [Fact]
    public void Downtime_crossing_midnight_applies_in_the_policy_timezone_except_to_its_allowed_apps()
    {
        // One enabled downtime runs Monday 22:00 to 06:00, spans midnight, exempts teams.exe and
        // asks for the lock screen; the second window covers 10:00 but is disabled.
        var p = Policy($$$"""
            {"timezone":"Asia/Kolkata","controls":{"downtimes":[
              {"windows":[{"days":["mon"],"start":"22:00","end":"06:00"}],"allowedApps":[{{{Exe("teams.exe")}}}],"lockScreen":true},
              {"enabled":false,"windows":[{"days":["mon"],"start":"09:00","end":"11:00"}]}]}}
            """);
        Assert.Equal("downtime", Reason(p, "game.exe", Ist(5, 23)));
        // A window that starts on a listed day runs on into the next morning; its end is
        // exclusive, so 05:59 is in downtime and 06:00 is not.
        Assert.Equal("downtime", Reason(p, "game.exe", Ist(6, 5, 59)));   // Tuesday morning, from Monday's window
        Assert.Equal("allowed", Reason(p, "game.exe", Ist(6, 6)));
        Assert.Equal("allowed", Reason(p, "game.exe", Ist(6, 23)));        // Tuesday is not a downtime day
        Assert.Equal("allowed", Reason(p, "game.exe", Mon10));            // disabled window
        Assert.Equal("allowed", Reason(p, "teams.exe", Ist(5, 23)));
        // LockScreenDowntime returns something only while a lock-screen downtime is active, and
        // null at Mon10 when just the disabled window covers the time.
        Assert.NotNull(Evaluator.LockScreenDowntime(p, Ist(5, 23)));
        Assert.Null(Evaluator.LockScreenDowntime(p, Mon10));
    }

    [Fact]
    public void Block_and_gate_rules_pass_only_with_a_live_unfrozen_grant()
    {
        // game.exe is blocked and chat.exe gated, and the only grant names game.exe, with the
        // expiry and the frozen flag set per case.
        string P(string grantExpires, bool frozen = false) => $$$"""
            {"unlocksFrozen":{{{(frozen ? "true" : "false")}}},
             "appRules":[{"targetApp":{{{Exe("game.exe")}}},"mode":"block"},{"targetApp":{{{Exe("chat.exe")}}},"mode":"gate"}],
             "unlockGrants":[{"targetApp":{{{Exe("game.exe")}}},"expiresAt":"{{{grantExpires}}}"}]}
            """;
        // A grant that ends at 05:00Z is live at 04:30Z and unlocks the block; one that ended at
        // 04:00Z does not, and frozen unlocks ignore even a live grant.
        Assert.Equal("granted", Reason(Policy(P("2026-01-05T05:00:00Z")), "game.exe"));
        Assert.Equal("blocked", Reason(Policy(P("2026-01-05T04:00:00Z")), "game.exe"));
        Assert.Equal("blocked", Reason(Policy(P("2026-01-05T05:00:00Z", frozen: true)), "game.exe"));
        // A grant for game.exe does not carry over to chat.exe, which stays gated.
        Assert.Equal("gated", Reason(Policy(P("2026-01-05T05:00:00Z")), "chat.exe"));
    }

    [Fact]
    public void Schedule_and_caps_limit_a_ruled_app_and_the_day_limits_the_rest()
    {
        // school.exe may run only Mondays 08:00 to 15:00, video.exe has a 30-minute daily cap, and
        // the whole device has 120 minutes a day.
        var p = Policy($$$"""
            {"timezone":"Asia/Kolkata","controls":{"dailyScreenMinutes":120},"appRules":[
              {"targetApp":{{{Exe("school.exe")}}},"mode":"allow","schedule":{"windows":[{"days":["mon"],"start":"08:00","end":"15:00"}]}},
              {"targetApp":{{{Exe("video.exe")}}},"mode":"allow","dailyCapMinutes":30}]}
            """);
        Assert.Equal("allowed", Reason(p, "school.exe"));
        // 16:00 is past the schedule's end, so the ruled app is refused with "schedule".
        Assert.Equal("schedule", Reason(p, "school.exe", Ist(5, 16)));
        // The cap bites once the minutes reach it: 29 of 30 is allowed, 30 is not.
        Assert.Equal("allowed", Reason(p, "video.exe", appMin: 29));
        Assert.Equal("cap", Reason(p, "video.exe", appMin: 30));
        // The device's daily total also caps an app that has its own rule, and apps without rules
        // stop at 120 minutes but run at 119.
        Assert.Equal("cap", Reason(p, "video.exe", totalMin: 120));
        Assert.Equal("cap", Reason(p, "notepad.exe", totalMin: 120));
        Assert.Equal("allowed", Reason(p, "notepad.exe", totalMin: 119));
    }

    [Fact]
    public void Default_block_allows_only_approved_apps()
    {
        // With default block, only approved apps run; one is approved by exe name and one by
        // package family name.
        var p = Policy($$$"""{"controls":{"defaultAppMode":"block","approvedApps":[{{{Exe("word.exe")}}},{"windows":{"kind":"pfn","value":"Microsoft.Paint_8wekyb3d8bbwe"}}]}}""");
        Assert.Equal("default_block", Reason(p, "game.exe"));
        // An exe approval matches any folder and any case of the file name.
        Assert.Equal("allowed", Reason(p, @"D:\Office\WORD.EXE"));
        // A package family name is compared without regard to case.
        Assert.Equal("allowed", Reason(p, "microsoft.paint_8wekyb3d8bbwe"));
    }

    [Fact]
    public void Local_time_is_read_in_the_policy_timezone_and_an_unknown_one_falls_back_to_india()
    {
        // Sunday 20:00 UTC is Monday 01:30 in Kolkata and Sunday 15:00 in New York in January.
        var utc = new DateTimeOffset(2026, 1, 4, 20, 0, 0, TimeSpan.Zero);   // Sunday 20:00 UTC
        // Clock holds the local three-letter day and the minutes since local midnight: 01:30 gives
        // 90.
        Assert.Equal(new Evaluator.Clock("mon", 90), Evaluator.LocalClock("Asia/Kolkata", utc));
        Assert.Equal(new Evaluator.Clock("sun", 15 * 60), Evaluator.LocalClock("America/New_York", utc));
        // An unknown zone falls back to India time, so the date and clock are Monday's, not
        // Sunday's.
        Assert.Equal("2026-01-05", Evaluator.LocalDate("Nowhere/Unknown", utc));
        Assert.Equal(new Evaluator.Clock("mon", 90), Evaluator.LocalClock("Nowhere/Unknown", utc));
    }
}
