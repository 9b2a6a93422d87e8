/*
 * Checks a signed JSON snapshot in order: it must name this device, carry a version above the
 * current one, and hold a payload whose canonical SHA-256 hex matches the stated hash. It must
 * also bear a valid Ed25519 signature. The first failing check returns a short reason; null means
 * accepted.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Text.Json.Nodes;

namespace Quanenor.Guard.Core;

public static class Verifier
{
    /// <summary>Returns null when the snapshot is safe to enforce; otherwise a rejection reason.</summary>
    public static string? Verify(JsonObject snap, string publicKeyB64, string deviceId, long currentVersion)
    {
        if ((string?)snap["deviceId"] != deviceId) return "device_mismatch";
        // A missing version becomes -1, so it is stale whenever currentVersion is -1 or more.
        var ver = (long?)snap["version"] ?? -1;
        if (ver <= currentVersion) return "stale_version";
        if (snap["payload"] is not JsonObject payload) return "no_payload";

        var hash = Canonical.Sha256Hex(Canonical.Json(payload));
        if (hash != (string?)snap["hash"]) return "hash_mismatch";

        try
        {
            // The signed text is device id, version, hash and issuedAt joined by newlines in that
            // order.
            var msg = Encoding.UTF8.GetBytes($"{deviceId}\n{ver}\n{hash}\n{(string?)snap["issuedAt"]}");
            var ed = new Ed25519Signer();
            ed.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyB64), 0));
            ed.BlockUpdate(msg, 0, msg.Length);
            return ed.VerifySignature(Convert.FromBase64String((string?)snap["signature"] ?? "")) ? null : "bad_signature";
        }
        catch (Exception e) { return "verify_error:" + e.GetType().Name; }
    }
}
