/*
 * Tests for Verifier.Verify, which returns null for a valid snapshot or a reason code for a flaw.
 * Signed builds a real snapshot with BouncyCastle: it hashes the canonical payload, then signs the
 * device ID, version, hash and issue time with Ed25519. Each test breaks one field of a copy and
 * expects its own code.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Quanenor.Guard.Tests;

public class VerifierTests
{
    /// <summary>
    /// A fresh key pair is made each call, so two calls never share a key.
    /// </summary>
    static (string PublicKey, JsonObject Snapshot) Signed()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var keys = gen.GenerateKeyPair();
        var payload = JsonNode.Parse("""{"timezone":"Asia/Kolkata","appRules":[]}""")!.AsObject();
        var hash = Canonical.Sha256Hex(Canonical.Json(payload));
        // The signed text is the four fields joined by "\n" with no trailing newline; Verify must
        // rebuild it exactly.
        var msg = Encoding.UTF8.GetBytes($"pc-1\n5\n{hash}\n2026-01-05T00:00:00Z");
        var signer = new Ed25519Signer();
        signer.Init(true, keys.Private);
        signer.BlockUpdate(msg, 0, msg.Length);
        var snapshot = new JsonObject
        {
            ["deviceId"] = "pc-1", ["version"] = 5L, ["issuedAt"] = "2026-01-05T00:00:00Z", ["hash"] = hash,
            ["signature"] = Convert.ToBase64String(signer.GenerateSignature()), ["payload"] = payload,
        };
        // The public key goes out as base64 of its raw encoded bytes.
        return (Convert.ToBase64String(((Ed25519PublicKeyParameters)keys.Public).GetEncoded()), snapshot);
    }

    [Fact]
    public void A_snapshot_signed_for_this_device_verifies()
    {
        var (key, snap) = Signed();
        // The last argument is the last version seen; 5 is newer than 4, so the snapshot passes.
        Assert.Null(Verifier.Verify(snap, key, "pc-1", 4));
    }

    [Fact]
    public void Each_flaw_in_a_snapshot_is_named()
    {
        var (key, snap) = Signed();
        // Works on a deep copy so snap stays valid for the next case.
        JsonObject Changed(Action<JsonObject> change) { var c = snap.DeepClone().AsObject(); change(c); return c; }
        Assert.Equal("device_mismatch", Verifier.Verify(snap, key, "pc-2", 4));
        // A version equal to the last one seen is stale, so it must be strictly newer.
        Assert.Equal("stale_version", Verifier.Verify(snap, key, "pc-1", 5));
        Assert.Equal("no_payload", Verifier.Verify(Changed(s => s.Remove("payload")), key, "pc-1", 4));
        // Changing the payload no longer matches the stored hash.
        Assert.Equal("hash_mismatch", Verifier.Verify(Changed(s => s["payload"]!["timezone"] = "UTC"), key, "pc-1", 4));
        // issuedAt is only signed, not hashed, so changing it breaks only the signature.
        Assert.Equal("bad_signature", Verifier.Verify(Changed(s => s["issuedAt"] = "2026-01-06T00:00:00Z"), key, "pc-1", 4));
        Assert.Equal("bad_signature", Verifier.Verify(snap, Signed().PublicKey, "pc-1", 4));
        // An exception becomes "verify_error:" plus its type name; bad base64 gives a
        // FormatException.
        Assert.Equal("verify_error:FormatException", Verifier.Verify(snap, "not base64!", "pc-1", 4));
    }
}
