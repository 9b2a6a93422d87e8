using System.Text.Json.Nodes;
using Quanenor.Guard.Core;

// What the guard does with a policy snapshot: verify it for this device, then ask whether an app may run now.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: <snapshot.json> <public key, base64> <device id> <app> [app minutes today] [minutes today]");
    return 2;
}
var snapshot = JsonNode.Parse(File.ReadAllText(args[0]))!.AsObject();
// A non-null result is the reason the snapshot was refused, and nothing after this runs on a
// refused snapshot.
if (Verifier.Verify(snapshot, args[1], args[2], 0) is { } rejection)
{
    Console.WriteLine($"rejected: {rejection}");
    return 1;
}
// Minute counts default to 0 when omitted. The exit code is 0 whether or not the app is allowed.
var verdict = Evaluator.Evaluate(snapshot["payload"]!.AsObject(), args[3], DateTimeOffset.Now,
    args.Length > 4 ? int.Parse(args[4]) : 0, args.Length > 5 ? int.Parse(args[5]) : 0);
Console.WriteLine($"{(verdict.Allowed ? "allowed" : "not allowed")}: {verdict.Reason}");
return 0;
