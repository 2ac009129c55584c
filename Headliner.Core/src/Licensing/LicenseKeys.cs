/*
 * Licence key handling, where a key is the product prefix, then base64url of the payload JSON, a
 * dot, then base64url of an ECDSA DER signature over the SHA-256 of that JSON. Sign fills in the
 * product slug and builds the key. Verify removes whitespace, then checks the prefix, the
 * signature, the product and any expiry in that order, returning null with a readable reason at
 * the first failure. LoadPublic turns a base64 SubjectPublicKeyInfo into a key for Verify.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Headliner.Core.Licensing;

/// <summary>Licence keys. Signed with ECDSA, so the public half in source can only verify.</summary>
public sealed class LicensePayload
{
    public int V { get; set; } = 1;
    public string Product { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Issued { get; set; } = "";
    public string Kind { get; set; } = "full";
    public string Expires { get; set; } = "";
}

public static class LicenseKeys
{
    /// <summary>
    /// Base64url without padding, for example bytes FB FF encode as "+/8=" and become "-_8".
    /// </summary>
    public static string B64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: "-_8" has length 3, gets one '=', and decodes
        // from "+/8="; length 4 adds none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    public static ECDsa? LoadPublic(string spkiBase64)
    {
        try
        {
            // An empty string gives null, and malformed key data also ends as null through the
            // catch.
            if (spkiBase64.Length == 0) return null;
            var k = ECDsa.Create();
            k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
            return k;
        }
        catch { return null; }
    }

    /// <summary>Build a key.</summary>
    public static string Sign(LicenseProduct product, LicensePayload p, ECDsa privateKey)
    {
        // Overwrites the Product field on the caller's payload object before it is serialized.
        p.Product = product.Slug;
        // camelCase names are written here, and Verify reads them case-insensitively, so the two
        // sides agree.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(p,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        byte[] sig = privateKey.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return product.KeyPrefix + B64(payload) + "." + B64(sig);
    }

    /// <summary>Returns the payload, or null with a human reason.</summary>
    public static LicensePayload? Verify(LicenseProduct product, string key, ECDsa publicKey, out string reason, DateTime? now = null)
    {
        reason = "";
        try
        {
            // Whitespace is removed everywhere, so a key broken across lines in an email still
            // verifies.
            key = new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!key.StartsWith(product.KeyPrefix, StringComparison.Ordinal))
            { reason = "That doesn't look like a " + product.DisplayName + " license key. It should start with " + product.KeyPrefix; return null; }
            string[] parts = key[product.KeyPrefix.Length..].Split('.');
            if (parts.Length != 2) { reason = "The key looks incomplete. Copy the whole key from your email."; return null; }
            byte[] payload = UnB64(parts[0]), sig = UnB64(parts[1]);
            // The signature is checked on the raw payload bytes before any JSON is parsed.
            if (!publicKey.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            { reason = "That key isn't valid. Check that you copied all of it."; return null; }

            var p = JsonSerializer.Deserialize<LicensePayload>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Even a correctly signed key is rejected when its product differs from this product's
            // slug.
            if (p == null || p.Product != product.Slug)
            { reason = "That key is for a different product."; return null; }

            // An empty Expires means the key never expires.
            if (!string.IsNullOrEmpty(p.Expires))
            {
                if (!DateTime.TryParse(p.Expires, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime exp))
                { reason = "That key couldn't be read."; return null; }
                // Only dates are compared, so a key is accepted through its whole expiry day and
                // refused from the next day; passing now lets a caller fix the current time.
                if ((now ?? DateTime.Now).Date > exp.Date)
                { reason = $"This trial key expired on {exp:MMMM d, yyyy}. You can buy the full version to keep going."; return null; }
            }
            return p;
        }
        catch { reason = "That key couldn't be read. Check that you copied all of it."; return null; }
    }
}
