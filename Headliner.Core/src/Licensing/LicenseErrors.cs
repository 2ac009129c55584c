namespace Headliner.Core.Licensing;

/// <summary>
/// Thrown when activation cannot finish. Code is a short reason such as "offline" or "server", so
/// the app can show a sentence people know what to do with instead of raw JSON.
/// </summary>
public sealed class ActivationException : Exception
{
    public string Code { get; }
    public string OtherComputer { get; }
    /// <summary>
    /// otherComputer defaults to empty. It is filled only when the server names the computer
    /// already holding the licence.
    /// </summary>
    public ActivationException(string code, string msg, string otherComputer = "") : base(msg)
    { Code = code; OtherComputer = otherComputer; }
}

/// <summary>Carries a notice the UI can show.</summary>
public sealed class LicenseProblem : Exception
{
    public LicenseNotice Notice { get; }
    /// <summary>
    /// The exception message is the notice's Message, so plain logging shows the same text the user
    /// sees.
    /// </summary>
    public LicenseProblem(LicenseNotice n) : base(n.Message) => Notice = n;
}
