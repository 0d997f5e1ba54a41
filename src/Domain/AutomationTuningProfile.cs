namespace NorriLix.Desktop.Domain;

/// <summary>
/// Per-aircraft thresholds for the rule engine and the cruise monitor. The defaults describe a
/// generic airliner, so a profile that leaves a value out still behaves sensibly.
/// </summary>
public sealed class AutomationTuningProfile
{
    /// <summary>
    /// "seatbelt_sign" waits for the belts sign; any other value waits for the no-smoking sign.
    /// </summary>
    public string WelcomeReadySignal { get; init; } = "seatbelt_sign";

    public double DescentStartVerticalSpeedFpm { get; init; } = -500;

    public int CruiseStableSeconds { get; init; } = 60;

    public double CruiseTargetToleranceFt { get; init; } = 500;

    public double CruiseMinAltitudeFt { get; init; } = 18000;

    public double CruiseStableVerticalSpeedFpm { get; init; } = 300;
}
