/*
 * Sends an activation request to the activation server and turns its JSON reply into either a
 * receipt string or an ActivationException. Each call POSTs the product slug, trimmed key, machine
 * hash and name, app version and a SHA-256 of the running executable, with the action passed as
 * query parameter "a". The server address comes from the HEADLINER_ACTIVATION_URL environment
 * variable when set, otherwise from the product. One HttpClient with a 15-second timeout is shared
 * by every instance.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Headliner.Core.Licensing;

/// <summary>A hash of this executable, sent with activation.
/// Worked out once from the running executable.</summary>
internal static class AppHash
{
    /// <summary>
    /// Computed once per process and reused for every request.
    /// </summary>
    public static readonly string Value = Compute();
    static string Compute()
    {
        try
        {
            string? p = Environment.ProcessPath;
            // Returns an empty hash when the executable path is unknown or the file is gone; any
            // read error also gives an empty string.
            if (p == null || !File.Exists(p)) return "";
            using var fs = File.OpenRead(p);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch { return ""; }
    }
}

/// <summary>Talks to the activation worker. Only sends what the worker needs to answer.</summary>
public sealed class HttpActivationClient : IActivationClient
{
    readonly LicenseProduct _product;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public HttpActivationClient(LicenseProduct product) => _product = product;

    string Url => Environment.GetEnvironmentVariable("HEADLINER_ACTIVATION_URL") ?? _product.ActivationUrl;

    public async Task<string> CallAsync(string action, string key, string machineHash, string machineName, string appVersion)
    {
        HttpResponseMessage resp;
        try
        {
            var body = JsonSerializer.Serialize(
                new { product = _product.Slug, key = key.Trim(), machine = machineHash, name = machineName, appVersion, appHash = AppHash.Value });
            // A URL with no query gets "?a=" plus the action appended, and one that already
            // contains '?' gets "&a=", so an override URL may carry its own parameters.
            resp = await Http.PostAsync(Url + (Url.Contains('?') ? "&" : "?") + "a=" + action,
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch (Exception)
        {
            // Any failure while serializing or sending, including the 15-second timeout, is
            // reported with the code "offline".
            throw new ActivationException("offline", "Couldn't reach the activation server. Check your internet connection and try again.");
        }

        // The body is read whatever the status, because error replies also carry JSON with code
        // and error fields.
        string text = await resp.Content.ReadAsStringAsync();
        Dictionary<string, JsonElement>? o = null;
        try { o = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text); } catch { }
        if (o == null)
            throw new ActivationException("server", "The activation server gave an unexpected answer. Please try again in a few minutes.");

        // Success needs both a 2xx status and "ok" set to JSON true; a success reply with no
        // receipt field yields an empty string.
        if (resp.IsSuccessStatusCode && o.TryGetValue("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return o.TryGetValue("receipt", out var r) ? (r.GetString() ?? "") : "";

        throw new ActivationException(S(o,"code","server"), S(o,"error","Activation failed."), S(o,"otherMachine",""));

        // A field that is missing or is not a JSON string falls back to the given default.
        static string S(Dictionary<string, JsonElement> d, string k, string dflt)
            => d.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? dflt) : dflt;
    }
}
