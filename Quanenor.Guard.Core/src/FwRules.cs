/*
 * Records describing a firewall rule and an app that firewall rules target.
 */
namespace Quanenor.Guard.Core;

public sealed record FwRule(string Name, string Path, string Direction, bool Enabled, bool Block);
public sealed record FwTarget(string AppId, string DisplayName, string Path);
