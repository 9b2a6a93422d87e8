/*
 * Evaluator.Evaluate outcome: whether the app may run, plus a reason code.
 */
namespace Quanenor.Guard.Core;

public readonly record struct Verdict(bool Allowed, string Reason);
