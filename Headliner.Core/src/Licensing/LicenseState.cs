/*
 * Decides whether this copy is licensed. It counts as licensed only when a key signed for the
 * product and a server receipt tied to that key's id and this machine both verify. The constructor
 * loads both from the data folder. ActivateAsync checks a typed key and name, asks the server and
 * then stores both. CheckInAsync renews the receipt or locks the copy, and ReleaseAsync frees the
 * seat and clears the copy. The fields _key, _rawKey and _receipt are set together and cleared
 * together by Lock. Grace days come from the receipt's ValidUntil date, measured against a clock
 * that is not allowed to move backwards.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace Headliner.Core.Licensing;

/// <summary>The licensing state of this copy, found by checking the key and receipt stored in the app's own files.</summary>
public sealed class LicenseState
{
    private readonly LicenseProduct _product;
    private readonly IActivationClient _client;
    /// <summary>
    /// The machine hash is what binds a receipt to this computer. It is passed in or computed from
    /// the product and data folder.
    /// </summary>
    private readonly string _dir, _file, _receiptFile, _machine;
    /// <summary>
    /// _pub checks license key signatures and _srv checks server receipts. If either is null,
    /// nothing is loaded from disk and ActivateAsync refuses.
    /// </summary>
    private readonly ECDsa? _pub, _srv;
    /// <summary>
    /// An injectable clock, read only through GuardedNow.
    /// </summary>
    private readonly Func<DateTime> _now;

    /// <summary>
    /// The upper bound for GraceDaysLeft. It is also the value returned when a loaded key has no
    /// parseable receipt date.
    /// </summary>
    public const int OfflineGraceDays = 60;

    /// <summary>
    /// These are set only after both the key and the receipt verify, and IsLicensed looks at _key
    /// alone.
    /// </summary>
    private LicensePayload? _key;
    private Receipt? _receipt;
    private string _rawKey = "";

    public LicenseState(LicenseProduct product, string dataDir,
        IActivationClient? client = null, string? machineHash = null,
        ECDsa? publicKey = null, ECDsa? serverKey = null, Func<DateTime>? now = null)
    {
        _product = product;
        _dir = dataDir;
        _now = now ?? (() => DateTime.Now);
        _client = client ?? new HttpActivationClient(product);
        _file = Path.Combine(dataDir, "license.key");
        _receiptFile = Path.Combine(dataDir, "license.receipt");
        _pub = publicKey ?? LicenseKeys.LoadPublic(product.PublicKey);
        _srv = serverKey ?? LicenseKeys.LoadPublic(product.ActivationPublicKey);
        _machine = machineHash ?? Activation.MachineHash(product, dataDir);

        // Any read or verify failure is swallowed, which leaves the copy unlicensed instead of
        // failing construction.
        try
        {
            if (_pub != null && _srv != null && File.Exists(_file))
            {
                var raw = File.ReadAllText(_file);
                // The guarded time is passed so that key expiry can't be dodged by setting the
                // clock back, and the call also moves lastseen.txt forward.
                var payload = LicenseKeys.Verify(product, raw, _pub, out _, GuardedNow());
                Receipt? receipt = payload != null && File.Exists(_receiptFile)
                    ? Activation.VerifyReceipt(File.ReadAllText(_receiptFile), _srv, payload.Id, _machine)
                    : null;
                // only count as licensed if both check out; a stale key with no receipt isn't enough
                if (payload != null && receipt != null)
                {
                    _key = payload;
                    _rawKey = raw;
                    _receipt = receipt;
                }
            }
        }
        catch { }
    }

    /// <summary>Clock time, but never earlier than the last time it was seen, so turning the computer's clock back can't count time.</summary>
    private DateTime GuardedNow()
    {
        var seen = Path.Combine(_dir, "lastseen.txt");
        var t = _now();
        try
        {
            // The file holds the "s" sortable format written below and is parsed invariantly. If
            // the stored time is later than the clock, the stored time wins.
            if (File.Exists(seen) && DateTime.TryParse(File.ReadAllText(seen),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var last) && last > t)
                t = last;
            Directory.CreateDirectory(_dir);
            // Writing t back means the stored value can only stay the same or move forward.
            File.WriteAllText(seen, t.ToString("s"));
        }
        catch { }
        return t;
    }

    public LicenseProduct Product => _product;
    public bool Enforced => _product.Configured;
    public bool IsLicensed => _key != null;

    /// <summary>Days this computer can go without checking in before extras are locked.</summary>
    public int GraceDaysLeft
    {
        get
        {
            if (_key == null) return 0;
            if (_receipt == null || !DateTime.TryParse(_receipt.ValidUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out var until))
                return OfflineGraceDays;
            // Only dates are compared, so the time of day doesn't count. With a receipt valid 10
            // days past today this gives 10, with 90 days it is clamped to 60, and once the date
            // has passed it gives 0.
            return Math.Clamp((int)(until.Date - GuardedNow().Date).TotalDays, 0, OfflineGraceDays);
        }
    }

    /// <summary>Can the extras be started right now, with grace left?</summary>
    public bool ExtrasAvailable => _key != null && GraceDaysLeft > 0;

    public string MachineName => System.Environment.MachineName;

    public LicenseStatus Status(string message = "")
    {
        if (_key != null)
        {
            // A caller's message comes first. Otherwise a promo key with an Expires value shows
            // its end date, and any other key shows no message.
            var msg = message != "" ? message
                : _key.Kind == "promo" && _key.Expires != ""
                  ? "Trial key, works until " +
                    DateTime.Parse(_key.Expires, CultureInfo.InvariantCulture).ToString("MMMM d, yyyy") + "."
                  : "";
            return new LicenseStatus(true, Enforced, _key.Name, _key.Email, _key.Kind, msg,
                _product.BuyUrl, _product.TrialSongsPerRun, true);
        }
        // Not enforced means the product's public keys are empty, so the copy runs freely as a
        // development build.
        if (!Enforced)
            return new LicenseStatus(false, false, "", "", "none",
                message != "" ? message : "Development build: licensing is not switched on yet.",
                _product.BuyUrl, _product.TrialSongsPerRun, false);
        return new LicenseStatus(false, true, "", "", "none",
            message != "" ? message : $"Trial: up to {_product.TrialSongsPerRun} songs each time {_product.DisplayName} is opened.",
            _product.BuyUrl, _product.TrialSongsPerRun, false);
    }

    /// <summary>
    /// With TrialSongsPerRun of 5, counts 0 to 4 are allowed and a count of 5 is refused. With
    /// int.MaxValue the limit is never reached.
    /// </summary>
    public bool TrialAllowsSong(int songsStartedThisRun) =>
        !Enforced || IsLicensed || songsStartedThisRun < _product.TrialSongsPerRun;

    /// <summary>
    /// Splits on any whitespace, drops empty pieces, joins with single spaces and lowercases, so "
    /// A   B " and "a b" compare equal.
    /// </summary>
    private static string Norm(string? n) =>
        string.Join(' ', (n ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>
    /// Gives the assembly version as major.minor.build, or an empty string when there is none.
    /// </summary>
    private static string Ver() => typeof(LicenseState).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// Turns server error codes into notices for the user. Codes it doesn't know become Other with
    /// the server's message.
    /// </summary>
    public LicenseNotice Explain(ActivationException ex)
    {
        var name = _product.DisplayName;
        switch (ex.Code)
        {
            case "offline": return new LicenseNotice(NoticeKind.Offline, "No internet connection", ex.Message, "");
            case "seat_in_use":
                // Names the other computer when the server reported one.
                var where = ex.OtherComputer != "" ? "on the computer named " + ex.OtherComputer : "on your other computer";
                return new LicenseNotice(NoticeKind.SeatInUse, "This license is in use on another computer",
                    $"{name} can be set up on 2 computers, but only one can use it at a time, and it is running {where} right now.\n\n" +
                    $"On that computer, open {name}, choose Help > License Management and click \"Release This Computer\". " +
                    "Then come back here and try again. If you can't get to that computer, contact BRAVADEX Software Designs and we'll free it for you.",
                    ex.OtherComputer);
            case "limit": return new LicenseNotice(NoticeKind.ComputerLimit, "This license is already on 2 computers",
                "A " + name + " license can be set up on 2 computers, and this one has already been used on both. If one of them has been replaced or retired, contact BRAVADEX Software Designs and we'll move it to this computer.", "");
            case "revoked": return new LicenseNotice(NoticeKind.Cancelled, "This license was cancelled", ex.Message, "");
            case "expired": return new LicenseNotice(NoticeKind.Expired, "This trial key has expired", ex.Message, "");
            case "bad_key": return new LicenseNotice(NoticeKind.BadKey, "That key isn't valid", ex.Message, "");
            default: return new LicenseNotice(NoticeKind.Other, "Couldn't register", ex.Message, "");
        }
    }

    public async Task<LicenseStatus> ActivateAsync(string key, string name)
    {
        if (_pub == null || _srv == null)
            throw new LicenseProblem(new LicenseNotice(NoticeKind.Other, "Licensing isn't switched on", "This copy can't check license keys yet. Please install the official download.", ""));
        // Checks the signature and expiry locally before any network call, and why carries the
        // reason for the notice.
        var payload = LicenseKeys.Verify(_product, key, _pub, out var why, GuardedNow());
        if (payload == null)
            throw new LicenseProblem(new LicenseNotice(NoticeKind.BadKey, "That key isn't valid", why, ""));
        // The name must match the key's name after Norm, which ignores case and extra spaces.
        if (Norm(name) != Norm(payload.Name))
            throw new LicenseProblem(new LicenseNotice(NoticeKind.BadKey, "The name doesn't match",
                "Type the name exactly as it appears in your email.", ""));

        string resp;
        // Only ActivationException is turned into a LicenseProblem, and other exceptions pass
        // through unchanged.
        try { resp = await _client.CallAsync("activate", key, _machine, MachineName, Ver()); }
        catch (ActivationException ex) { throw new LicenseProblem(Explain(ex)); }

        // The answer is verified before anything is written, so a bad answer leaves both the files
        // and the fields untouched.
        if (Activation.VerifyReceipt(resp, _srv, payload.Id, _machine) == null)
            throw new LicenseProblem(new LicenseNotice(NoticeKind.Other, "Couldn't verify the answer", "The activation server's answer couldn't be verified. Please try again.", ""));

        Directory.CreateDirectory(_dir);
        // The receipt is written before the key. If the second write fails, the constructor needs
        // both files, so the copy won't load as licensed.
        File.WriteAllText(_receiptFile, resp);
        File.WriteAllText(_file, key.Trim());
        _key = payload;
        _rawKey = key.Trim();
        // Verified a second time to get the Receipt object, which the check above discarded.
        _receipt = Activation.VerifyReceipt(resp, _srv, payload.Id, _machine);
        return Status("Registered. Thank you!");
    }

    /// <summary>Frees this computer's seat. The caller should only do this after the user has agreed, it locks the copy until a key is re-entered.</summary>
    public async Task<LicenseStatus> ReleaseAsync()
    {
        if (_key == null)
            throw new LicenseProblem(new LicenseNotice(NoticeKind.Other, "Nothing to release", "This computer isn't registered.", ""));
        // Only an offline error stops a release. Any other server error still releases this
        // computer locally.
        try { await _client.CallAsync("release", _rawKey, _machine, MachineName, Ver()); }
        catch (ActivationException ex) when (ex.Code != "offline") { /* release locally anyway */ }
        catch (ActivationException ex) { throw new LicenseProblem(Explain(ex)); }
        Lock();
        return Status("This computer was released. You can now use the license on your other computer.");
    }

    /// <summary>
    /// Clears all three fields and deletes both files, so a later constructor finds nothing. Errors
    /// from deleting are ignored.
    /// </summary>
    private void Lock()
    {
        _key = null;
        _rawKey = "";
        _receipt = null;
        try { File.Delete(_file); } catch { }
        try { File.Delete(_receiptFile); } catch { }
    }

    /// <summary>Checks in with the server in the background. Returns a notice if the seat has been freed or the key revoked on the server.</summary>
    public async Task<LicenseNotice?> CheckInAsync()
    {
        // An unlicensed copy has nothing to check in.
        if (_key == null || _rawKey == "") return null;
        try
        {
            var resp = await _client.CallAsync("activate", _rawKey, _machine, MachineName, Ver());
            // If the answer can't be verified, the old receipt stays in place and grace keeps
            // counting down toward zero.
            var r = _srv == null ? null : Activation.VerifyReceipt(resp, _srv, _key.Id, _machine);
            if (r != null)
            {
                _receipt = r;
                try { File.WriteAllText(_receiptFile, resp); } catch { }
            }
            return null; // online and still fine, the grace period has reset
        }
        catch (ActivationException ex) when (ex.Code is "revoked" or "expired" or "limit" or "seat_in_use" or "bad_key")
        {
            // These codes mean the server refused this key or seat, so the copy locks at once.
            // Other failures, such as being offline, fall through to the catch below and leave the
            // grace period to decide.
            Lock();
            return Explain(ex);
        }
        catch { return null; } // no internet or a server hiccup, grace period decides
    }
}
