// Stand-in for the product's licence server (the activation worker at ActivationUrl, api.php and
// package.php), which cannot be had here. An HttpListener on http://127.0.0.1:<port>/, on a port
// the caller picks, that answers every call (api.php?a=activate, ?a=release, ?a=package and
// package.php) with a refusal in the form HttpActivationClient and PackageClient read:
// HTTP 403 and {"ok": false, "code": ..., "error": ...}. It always refuses: it signs nothing,
// issues no receipt and hands out no package key.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

/// <summary>Refuses every call until disposed. Point HEADLINER_ACTIVATION_URL at <see cref="Url"/>.</summary>
public sealed class RefusingLicenseServer : IDisposable
{
    /// <summary>The refusal's code: the one a real server gives a key it does not know.</summary>
    public const string Code = "bad_key";
    public const string Error = "This licence server is a stand-in: it knows no licence keys and refuses every call.";

    private readonly HttpListener _listener = new();

    /// <summary>The activation address, as the product's ActivationUrl would give it.</summary>
    public string Url { get; }

    public RefusingLicenseServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"http://127.0.0.1:{port}/license/api.php";
        _ = Task.Run(AnswerAsync);
    }

    private async Task AnswerAsync()
    {
        byte[] refusal = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = false, code = Code, error = Error }));
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; } // stopped
            try
            {
                await ctx.Request.InputStream.CopyToAsync(Stream.Null);
                ctx.Response.StatusCode = 403;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(refusal);
                ctx.Response.Close();
            }
            catch { } // the caller went away
        }
    }

    public void Dispose() => _listener.Close();
}
