/*
 * Talks to the licensing server for the full package, sending a JSON body built from the
 * license.key file in the data folder, the product slug, a machine hash, the machine name, the app
 * version and an info flag. GetInfoAsync asks the package endpoint what is on offer and turns
 * every failure into null. DownloadAsync first gets a base64 content key from the activation
 * endpoint, then fetches the encrypted bytes from the package endpoint with the same body, and
 * opens them with Decrypt. The HEADLINER_ACTIVATION_URL environment variable, when set, replaces
 * the product's URL for both endpoints.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Headliner.Core.Licensing
{
    /// <summary>
    /// Fetches the licensed full package: what the server currently offers, and the encrypted
    /// package itself together with the key that opens it.
    /// </summary>
    public static class PackageClient
    {
        /// <summary>
        /// One client is shared by every call; the five-minute timeout leaves room for a large
        /// package download.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromMinutes(5),
        };

        private static string Body(LicenseProduct product, string dataDir, string appVersion, bool info)
        {
            // license.key is read on every call. If it is missing, GetInfoAsync's catch turns that
            // into null, while in DownloadAsync the exception reaches the caller directly because
            // Body runs before any try.
            var licenseKey = File.ReadAllText(Path.Combine(dataDir, "license.key")).Trim();
            return JsonSerializer.Serialize(new
            {
                product = product.Slug,
                key = licenseKey,
                machine = Activation.MachineHash(product, dataDir),
                machineName = Environment.MachineName,
                appVersion,
                info,
            });
        }

        private static string PackageUrl(LicenseProduct product)
        {
            // The package endpoint is the activation URL with "api.php" swapped for "package.php",
            // so ".../api.php" becomes ".../package.php"; a URL without "api.php" is used
            // unchanged.
            return (Environment.GetEnvironmentVariable("HEADLINER_ACTIVATION_URL") ?? product.ActivationUrl)
                .Replace("api.php", "package.php");
        }

        private static StringContent Json(string s)
        {
            return new StringContent(s, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// What the server currently offers as the full package, or null when it can't be asked
        /// (no license file, offline, an error response or an answer without a pack version).
        /// </summary>
        public static async Task<PackageInfo?> GetInfoAsync(LicenseProduct product, string dataDir, string appVersion, CancellationToken ct = default)
        {
            try
            {
                using var response = await Http.PostAsync(PackageUrl(product), Json(Body(product, dataDir, appVersion, true)), ct);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                // Any exception from here on, including malformed JSON, a non-numeric count or
                // cancellation, ends in the catch below and gives null.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                var root = document.RootElement;
                if (!root.TryGetProperty("packVersion", out var packVersion))
                {
                    return null;
                }
                var version = packVersion.GetString() ?? "";
                // A missing count defaults to 0, and missing or null notes default to empty text.
                var count = root.TryGetProperty("count", out var countElement) ? countElement.GetInt32() : 0;
                var notes = root.TryGetProperty("notes", out var notesElement) ? notesElement.GetString() ?? "" : "";
                return new PackageInfo(version, count, notes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the activation server for the package's content key, downloads the encrypted
        /// package and returns its decrypted text. Throws <see cref="ActivationException"/> when
        /// the server refuses or can't be reached.
        /// </summary>
        public static async Task<string> DownloadAsync(LicenseProduct product, string dataDir, string appVersion, CancellationToken ct = default)
        {
            var body = Body(product, dataDir, appVersion, false);
            var url = Environment.GetEnvironmentVariable("HEADLINER_ACTIVATION_URL") ?? product.ActivationUrl;
            // The action is appended with "&" when a query already exists: "x/api.php" gives
            // "x/api.php?a=package", and "x/api.php?v=2" gives "x/api.php?v=2&a=package".
            url = url + (url.Contains('?') ? "&" : "?") + "a=package";

            byte[] contentKey;
            try
            {
                using var response = await Http.PostAsync(url, Json(body), ct);
                // The body is parsed before the status check so that a refusal's own code and
                // error message can be passed on; missing fields fall back to "server" and the
                // default message.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                var root = document.RootElement;
                if (!response.IsSuccessStatusCode || !root.TryGetProperty("contentKey", out var keyElement))
                {
                    var code = root.TryGetProperty("code", out var codeElement) ? codeElement.GetString() ?? "server" : "server";
                    var error = root.TryGetProperty("error", out var errorElement)
                        ? errorElement.GetString() ?? "The full package is not available yet."
                        : "The full package is not available yet.";
                    throw new ActivationException(code, error, "");
                }
                contentKey = Convert.FromBase64String(keyElement.GetString() ?? "");
            }
            catch (HttpRequestException)
            {
                // Only network failures become the "offline" error; an ActivationException thrown
                // inside the try passes through unchanged.
                throw new ActivationException("offline", "Couldn't reach the server. The full package will install the next time you are online.", "");
            }

            byte[] package;
            try
            {
                // The same body is sent again, this time to the package endpoint, with info false.
                using var response = await Http.PostAsync(PackageUrl(product), Json(body), ct);
                if (!response.IsSuccessStatusCode)
                {
                    throw new ActivationException("server", "The full package could not be downloaded right now.", "");
                }
                package = await response.Content.ReadAsByteArrayAsync(ct);
            }
            catch (HttpRequestException)
            {
                throw new ActivationException("offline", "Couldn't reach the server. The full package will install the next time you are online.", "");
            }

            return Decrypt(package, contentKey);
        }

        /// <summary>
        /// Opens a package: the "HLPK1" magic, a 12-byte nonce, a 16-byte tag, then the
        /// AES-GCM ciphertext of UTF-8 text.
        /// </summary>
        public static string Decrypt(byte[] blob, byte[] key)
        {
            // 33 is the 5-byte magic plus the 12-byte nonce and 16-byte tag, so a package with
            // empty ciphertext still passes this check.
            if (blob.Length < 33 || Encoding.ASCII.GetString(blob, 0, 5) != "HLPK1")
            {
                throw new InvalidDataException("This is not a Headliner package.");
            }
            var nonce = blob.AsSpan(5, 12);
            var tag = blob.AsSpan(17, 16);
            var cipher = blob.AsSpan(33);
            // GCM plaintext is exactly as long as its ciphertext.
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, 16);
            // AesGcm.Decrypt throws when the tag doesn't verify, so a wrong key or altered bytes
            // end in an exception rather than garbled text.
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
