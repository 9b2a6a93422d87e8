/*
 * Decides whether an app may run right now under a JSON policy and returns a Verdict with a reason
 * code. Evaluate applies its checks in a fixed order: exempt apps, then the device lock, then
 * downtime windows, then either the matching app rule or the default mode and daily cap. An
 * unexpired unlock grant overrides only the rule checks and the default checks. Times are compared
 * on a local Clock built from the policy timezone. Matches ties policy targets to an app path.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Quanenor.Guard.Core;

public static class Evaluator
{
    /// <summary>
    /// IsQuanenor compares these against a lowercased file name, so the entries must stay
    /// lowercase.
    /// </summary>
    public static readonly string[] QuanenorExes =
        { "quanenor.exe", "quanenor-windows-tray.exe", "quanenor-windows-service.exe", "quanenor_study.exe" };

    private static readonly string[] Days = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };

    /// <summary>
    /// Day is a key from Days, and Minutes counts minutes since local midnight, from 0 to 1439.
    /// </summary>
    public readonly record struct Clock(string Day, int Minutes);

    public static Clock LocalClock(string tz, DateTimeOffset now)
    {
        TimeZoneInfo zone;
        // An unknown zone id falls back to India Standard Time and then to UTC, so a bad id does
        // not throw here.
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(tz); }
        catch
        {
            try { zone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"); }
            catch { zone = TimeZoneInfo.Utc; }
        }
        var local = TimeZoneInfo.ConvertTime(now, zone);
        // DayOfWeek gives Sunday as 0, which matches the order of Days; for example, Tuesday 21:30
        // gives ("tue", 1290).
        return new Clock(Days[(int)local.DayOfWeek], local.Hour * 60 + local.Minute);
    }

    public static string LocalDate(string tz, DateTimeOffset now)
    {
        TimeZoneInfo zone;
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(tz); }
        catch
        {
            try { zone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"); }
            catch { zone = TimeZoneInfo.Utc; }
        }
        return TimeZoneInfo.ConvertTime(now, zone).ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Expects "HH:mm" with a two-digit hour; "07:45" gives 7*60+45 = 465, and any other layout
    /// throws.
    /// </summary>
    private static int Hm(string s) => int.Parse(s[..2]) * 60 + int.Parse(s.Substring(3, 2));

    public static bool InWindows(JsonArray? windows, Clock c)
    {
        if (windows == null) return false;
        // Wraps to the previous day, so "sun" at index 0 gives (0+6)%7 = 6, which is "sat".
        var prev = Days[(Array.IndexOf(Days, c.Day) + 6) % 7];
        foreach (JsonNode n in windows)
        {
            var days = n!["days"]!.AsArray().Select(d => (string)d!).ToArray();
            var s = Hm((string)n["start"]!);
            var e = Hm((string)n["end"]!);
            // When start is not after end, the window is a same-day half-open range [s, e), and an
            // equal start and end match nothing. Otherwise the window runs overnight: 22:00–06:00
            // listed for "fri" matches Friday from minute 1320 and Saturday before minute 360.
            if (s <= e)
            {
                if (days.Contains(c.Day) && c.Minutes >= s && c.Minutes < e) return true;
            }
            else if ((days.Contains(c.Day) && c.Minutes >= s) ||
                     (days.Contains(prev) && c.Minutes < e))
            {
                return true;
            }
        }
        return false;
    }

    public static bool Matches(JsonNode? target, string app)
    {
        // Only a target holding a "windows" object is recognised, and both sides are lowercased,
        // so matching ignores case.
        if (target?["windows"] is not JsonObject w) return false;
        var kind = (string?)w["kind"];
        var value = ((string?)w["value"] ?? "").ToLowerInvariant();
        var a = app.ToLowerInvariant();
        var tail = a.Split('\\', '/').Last();
        // For "exe", the value may be the full path or just the file name: "game.exe" matches
        // "C:\Games\Game.exe" through tail.
        if (kind == "exe") return value == a || value == tail;
        if (kind == "pfn") return value == a;
        return false;
    }

    private static bool AnyMatch(JsonArray? a, string app) =>
        a != null && a.Any(t => Matches(t, app));

    private static DateTimeOffset Iso(JsonNode n) =>
        DateTimeOffset.Parse((string)n!, CultureInfo.InvariantCulture);

    public static bool LockActive(JsonObject p, DateTimeOffset now)
    {
        var dl = p["controls"]?["deviceLock"];
        // The lock is active only when locked is true; a missing until means it lasts
        // indefinitely, and otherwise until must be strictly after now.
        if (dl == null || (bool?)dl["locked"] != true) return false;
        if (dl["until"] == null) return true;
        return Iso(dl["until"]!) > now;
    }

    public static JsonNode? LockScreenDowntime(JsonObject p, DateTimeOffset now)
    {
        var clock = LocalClock((string?)p["timezone"] ?? "Asia/Kolkata", now);
        // Returns the first downtime that covers now and has lockScreen true, or null if none
        // does; a missing enabled counts as enabled.
        return p["controls"]?["downtimes"]?.AsArray().FirstOrDefault(d =>
            (bool?)d!["enabled"] != false &&
            (bool?)d["lockScreen"] == true &&
            InWindows(d["windows"]?.AsArray(), clock));
    }

    public static bool IsQuanenor(string app)
    {
        var tail = app.ToLowerInvariant().Split('\\', '/').Last();
        return QuanenorExes.Contains(tail);
    }

    public static Verdict Evaluate(JsonObject p, string app, DateTimeOffset now,
        int appMinutesToday, int totalMinutesToday,
        ISet<string>? alwaysAllowed = null)
    {
        // The alwaysAllowed names are compared with the lowercased text after the last backslash,
        // so set entries must be lowercase file names.
        if (IsQuanenor(app) ||
            (alwaysAllowed != null && alwaysAllowed.Contains(app.ToLowerInvariant().Split('\\').Last())))
            return new Verdict(true, "always_allowed");

        var controls = p["controls"] as JsonObject ?? new JsonObject();

        if (LockActive(p, now)) return new Verdict(false, "lock");

        var clock = LocalClock((string?)p["timezone"] ?? "Asia/Kolkata", now);
        // Any active downtime blocks the app unless its allowedApps lists the app, and grants
        // cannot override this.
        foreach (var d in controls["downtimes"]?.AsArray() ?? new JsonArray())
        {
            if ((bool?)d!["enabled"] == false) continue;
            if (!InWindows(d["windows"]?.AsArray(), clock)) continue;
            if (!AnyMatch(d["allowedApps"]?.AsArray(), app)) return new Verdict(false, "downtime");
        }

        var unlocksFrozen = (bool?)p["unlocksFrozen"] == true;
        // Frozen unlocks disable every grant; otherwise any matching grant whose expiresAt is
        // after now counts.
        var granted = !unlocksFrozen && (p["unlockGrants"]?.AsArray() ?? new JsonArray())
            .Any(g => Matches(g!["targetApp"], app) && Iso(g["expiresAt"]!) > now);

        // Only the first rule that matches applies, even if later rules also match.
        var rule = (p["appRules"]?.AsArray() ?? new JsonArray()).FirstOrDefault(r => Matches(r!["targetApp"], app));
        var dailyCap = controls["dailyScreenMinutes"] as JsonValue;
        int? cap = dailyCap == null ? null : (int?)dailyCap;

        if (rule != null)
        {
            var mode = (string?)rule["mode"];
            if (mode == "block") return granted ? new Verdict(true, "granted")
                                                : new Verdict(false, "blocked");
            if (mode == "gate") return granted ? new Verdict(true, "granted")
                                               : new Verdict(false, "gated");
            var sched = rule["schedule"]?["windows"]?.AsArray();
            // A missing or empty schedule places no time limit on the app.
            if (sched is { Count: > 0 } && !InWindows(sched, clock))
                return granted ? new Verdict(true, "granted") : new Verdict(false, "schedule");
            var dailyCapMin = rule["dailyCapMinutes"] as JsonValue;
            if (dailyCapMin != null && appMinutesToday >= (int)dailyCapMin)
                return granted ? new Verdict(true, "granted") : new Verdict(false, "cap");
            // The policy-wide cap still applies to ruled apps: with a cap of 120 and 120 minutes
            // used today, the result is "cap" unless a grant exists.
            if (cap != null && totalMinutesToday >= cap)
                return granted ? new Verdict(true, "granted") : new Verdict(false, "cap");
            return new Verdict(true, "allowed");
        }

        if (granted) return new Verdict(true, "granted");
        var approved = AnyMatch(controls["approvedApps"]?.AsArray(), app);
        // Approved apps escape the default block but are still subject to the daily cap.
        if ((string?)controls["defaultAppMode"] == "block" && !approved)
            return new Verdict(false, "default_block");
        if (cap != null && totalMinutesToday >= cap) return new Verdict(false, "cap");
        return new Verdict(true, "allowed");
    }

    /// <summary>
    /// Ignores grant expiry and rule mode, so an expired grant still counts as a mention.
    /// </summary>
    public static bool Mentioned(JsonObject p, string app) =>
        (p["appRules"]?.AsArray() ?? new JsonArray()).Any(r => Matches(r!["targetApp"], app)) ||
        (p["unlockGrants"]?.AsArray() ?? new JsonArray()).Any(g => Matches(g!["targetApp"], app));
}
