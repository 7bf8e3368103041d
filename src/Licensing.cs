using System;
using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared.Logging;

internal enum PeriodKind
{
    Unlimited,
    Range,
}

/// <summary>
/// Checks a licence name and key and gives the licence's options, or null for a refused key.
/// </summary>
internal abstract class CriteriaFactory
{
    public abstract ReportOptions Create(string serverIdentifier, string licenseKey);
}

/// <summary>
/// The licence in force: its period and the options its key gives.
/// </summary>
internal class LicenseInfo(PeriodSpec license, ReportOptions trialLicense)
{
    /// <summary>
    /// The shared instance for an unlimited period, which carries no key and so no options.
    /// </summary>
    public static readonly LicenseInfo rqw = new(PeriodSpec.Empty, new ReportOptions(false, null, null, null));

    public PeriodSpec License { get; } = license;

    public ReportOptions TrialLicense { get; } = trialLicense;
}

internal static class NullGuard
{
    public static void yom(object value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
    }
}

internal readonly record struct CharBytePair<TChar, TValue>(TChar Char, TValue Value);

internal enum EncodingKind
{
    Base32,
    Hex,
}

internal static class Features
{
    public const string AddOrEditUsers = "AddOrEditUsers";
}

internal static class LicensedActions
{
    /// <summary>
    /// Marks in the log the span of an action of a licensed feature; disposing it ends the action.
    /// </summary>
    public static IDisposable StartActionWithAutomaticCommiting(this LicenseStatusProvider licenseStatusProvider, string feature)
    {
        ApplicationLog.WriteInfo($"Licensed action {feature} started.");
        return Disposable.Create(() => ApplicationLog.WriteInfo($"Licensed action {feature} committed."));
    }
}
