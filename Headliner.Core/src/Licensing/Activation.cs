using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Headliner.Core.Licensing;

/// <summary>
/// The activation server sends back a signed receipt tying a key to one computer.
///
/// The receipt is read with the server's public key, so the app needs no copy of the
/// activation secret, and a faked receipt is as useless as a faked key.
/// </summary>
public static class Activation
{
    /// <summary>A stable, one-way fingerprint of this computer. Only the hash leaves the machine.</summary>
    public static string MachineHash(LicenseProduct product, string dataDir)
    {
        // Empty means no registry id yet, and the file fallback below is then tried.
        string raw = "";
        try
        {
            if (OperatingSystem.IsWindows())
                raw = Microsoft.Win32.Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "") as string ?? "";
        }
        catch { }

        // The generated id is stored under dataDir, so the hash stays the same across runs unless
        // that file is deleted.
        if (raw == "")
        {
            string idPath = Path.Combine(dataDir, "machine.id");
            try
            {
                Directory.CreateDirectory(dataDir);
                if (!File.Exists(idPath)) File.WriteAllText(idPath, Guid.NewGuid().ToString());
                raw = File.ReadAllText(idPath).Trim();
            }
            catch { raw = Environment.MachineName; }
        }
        // Salting with the product slug gives each product a different hash for the same computer.
        byte[] h = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(product.Slug + "|" + raw));
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    public static Receipt? VerifyReceipt(string receipt, System.Security.Cryptography.ECDsa serverKey, string licenseId, string machineHash)
    {
        try
        {
            // Receipt format is "payload.signature", both in base64url, with no prefix, unlike
            // licence keys.
            string[] p = (receipt ?? "").Trim().Split('.');
            if (p.Length != 2) return null;
            byte[] payload = LicenseKeys.UnB64(p[0]), sig = LicenseKeys.UnB64(p[1]);
            if (!serverKey.VerifyData(payload, sig, System.Security.Cryptography.HashAlgorithmName.SHA256,
                                      System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence))
                return null;
            var r = JsonSerializer.Deserialize<Receipt>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A receipt counts only if it was signed for this licence and this computer. Any parse
            // or signature failure returns null instead of throwing.
            return (r != null && r.LicenseId == licenseId && r.MachineHash == machineHash) ? r : null;
        }
        catch { return null; }
    }
}

public sealed class Receipt
{
    public int V { get; set; }
    public string LicenseId { get; set; } = "";
    public string MachineHash { get; set; } = "";
    public string Issued { get; set; } = "";
    public string ValidUntil { get; set; } = "";
}
