/*
 * Tests for FirewallPlan.Compute, which compares the targets to block with the firewall rules that
 * exist and returns rules to add, rules to remove and the names of earlier rules that were changed
 * or deleted. They also check that RuleName tells targets apart and that FirewallApp.From reads
 * the policy's app blocklist.
 */
namespace Quanenor.Guard.Tests;

public class FirewallTests
{
    static readonly FwTarget Chrome = new("chrome", "chrome.exe", @"C:\Program Files\Google\Chrome\Application\chrome.exe");
    static readonly FwTarget Steam = new("steam", "steam.exe", @"C:\Program Files\Steam\steam.exe");
    /// <summary>
    /// Builds the rule Compute is expected to emit for a target and direction: its RuleName, the
    /// target's path and both flags true, Enabled among them.
    /// </summary>
    static FwRule Rule(FwTarget t, string dir) => new(FirewallPlan.RuleName(t, dir), t.Path, dir, true, true);

    [Fact]
    public void Compute_adds_an_out_and_an_in_rule_per_target_then_settles_to_nothing()
    {
        // The repeated target is counted once; each target gets an out rule then an in rule, in
        // first-seen order.
        var plan = FirewallPlan.Compute(new[] { Chrome, Steam, Chrome }, Array.Empty<FwRule>());
        Assert.Equal(new[] { Rule(Chrome, "out"), Rule(Chrome, "in"), Rule(Steam, "out"), Rule(Steam, "in") }, plan.Add);
        Assert.Empty(plan.Remove);
        // Feeding back the rules just added gives an empty plan, so a second run changes nothing.
        Assert.True(FirewallPlan.Compute(new[] { Chrome, Steam }, plan.Add).IsEmpty);
    }

    [Fact]
    public void Compute_replaces_duplicate_disabled_or_drifted_rules_removes_unwanted_ones_and_reports_tampering()
    {
        var outRule = Rule(Chrome, "out");
        var disabled = Rule(Chrome, "in") with { Enabled = false };
        var drifted = Rule(Steam, "out") with { Path = @"C:\elsewhere\steam.exe" };
        var stale = Rule(new FwTarget("old", "old.exe", @"C:\old.exe"), "out");
        var previous = new HashSet<string> { outRule.Name, disabled.Name, drifted.Name, Rule(Steam, "in").Name };
        // The existing rules hold a good rule twice, a disabled one, one with a moved path, and
        // one for a target no longer wanted; previous lists the names installed before.
        var plan = FirewallPlan.Compute(new[] { Chrome, Steam }, new[] { outRule, outRule, disabled, drifted, stale }, previous);
        // The good Chrome out rule is added again because its duplicate caused both copies to be
        // removed.
        Assert.Equal(new[] { Rule(Chrome, "out"), Rule(Chrome, "in"), Rule(Steam, "out"), Rule(Steam, "in") }, plan.Add);
        // The stale rule is removed even though its name is not in previous.
        Assert.Equal(new[] { outRule, outRule, disabled, drifted, stale }, plan.Remove);
        // Tampered lists each earlier name whose rule is now duplicated, disabled, moved or gone;
        // Order makes the check independent of its order.
        Assert.Equal(previous.Order(), plan.Tampered.Order());   // the deleted Steam "in" rule too
    }

    [Fact]
    public void Two_targets_with_one_display_name_get_distinct_rule_names()
    {
        var other = Chrome with { Path = @"D:\Portable\chrome.exe" };
        // RuleName depends on the path, so two targets with one display name cannot share a rule.
        Assert.NotEqual(FirewallPlan.RuleName(Chrome, "out"), FirewallPlan.RuleName(other, "out"));
    }

    [Fact]
    public void FirewallApp_reads_the_blocklist_dropping_quanenor_and_non_exe_entries()
    {
        // The list holds an ordinary exe, the guard's own exe, and an entry that is not an exe.
        var (on, blocked) = FirewallApp.From(JsonNode.Parse("""
            {"controls":{"appFirewall":{"blockedApps":[
              {"id":"steam","exe":"Steam.exe","paths":["C:\\Steam\\steam.exe"],"publisher":"Valve"},
              {"id":"q","exe":"quanenor.exe"},{"id":"store","exe":"Microsoft.WindowsStore"}]}}}
            """)!.AsObject());
        // The firewall is on when the section exists and has no enabled key.
        Assert.True(on);
        var steam = Assert.Single(blocked);
        // From keeps the exe name as given in the second field, lowercases it in the third, and
        // fills "app" and null where the entry gives no value.
        Assert.Equal(new FirewallApp("steam", "Steam.exe", "steam.exe", steam.Paths, "Valve", "app", null), steam);
        Assert.Equal(@"C:\Steam\steam.exe", Assert.Single(steam.Paths));
        Assert.False(FirewallApp.From(JsonNode.Parse("""{"controls":{"appFirewall":{"enabled":false}}}""")!.AsObject()).Enabled);
        // With no appFirewall section the firewall is off, and a null policy yields an empty
        // blocklist.
        Assert.Equal((false, 0), (FirewallApp.From(new JsonObject()).Enabled, FirewallApp.From(null).Blocked.Count));
    }
}
