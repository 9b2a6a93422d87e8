using System.Security.Cryptography;
using System.Text;

namespace Quanenor.Guard.Core;

/// <summary>Pure set-reconciliation: given desired targets and the actual Quanenor-Guard rules on
/// the box, compute exactly what to add/remove. Idempotent, never reads or writes Windows.</summary>
public sealed class FirewallPlan
{
    public const string Group = "Quanenor Guard";
    public List<FwRule> Add { get; } = new();
    public List<FwRule> Remove { get; } = new();
    public bool IsEmpty => Add.Count == 0 && Remove.Count == 0;
    public static readonly string[] Directions = { "out", "in" };

    public static string RuleName(FwTarget t, string dir)
    {
        // disambiguate when two targets share a display name (e.g. two "delta.exe")
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(t.Path.ToLowerInvariant()))).Substring(0, 8);
        return $"{Group} - {t.DisplayName} ({dir}) [{h}]";
    }

    public static FirewallPlan Compute(IEnumerable<FwTarget> desired, IReadOnlyCollection<FwRule> actual, IReadOnlySet<string>? previous = null)
    {
        var plan = new FirewallPlan();
        // Case-insensitive dedupe keeps ToDictionary from throwing on duplicate names; each target
        // becomes one blocking rule per direction.
        var desiredDict = desired.DistinctBy(t => t.Path.ToLowerInvariant())
                                 .SelectMany(t => Directions.Select(d => new FwRule(RuleName(t, d), t.Path, d, true, true)))
                                 .ToDictionary(r => r.Name);
        var actualDict = actual.GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var (name, want) in desiredDict)
        {
            actualDict.TryGetValue(name, out var have);
            // A name is left alone only when exactly one rule exists and it is enabled, blocking,
            // same direction and same path; anything else is removed and re-added.
            if (!(have?.Count == 1 && have[0].Enabled && have[0].Block && have[0].Direction == want.Direction
                  && string.Equals(have[0].Path, want.Path, StringComparison.OrdinalIgnoreCase)))
            {
                if (have != null)
                {
                    plan.Remove.AddRange(have); // duplicate/disabled/drifted
                    if (previous != null && previous.Contains(name)) plan.Tampered.Add(name);
                }
                else if (previous != null && previous.Contains(name))
                    plan.Tampered.Add(name);           // we knew this rule; someone deleted it
                plan.Add.Add(want);
            }
        }
        // Every actual rule is treated as managed, so any name not desired is removed.
        foreach (var (name, group) in actualDict)
            if (!desiredDict.ContainsKey(name)) plan.Remove.AddRange(group); // group we manage but no longer want

        return plan;
    }

    public List<string> Tampered { get; } = new();
}
