namespace Dalnono.LiveTrading.Configuration;

/// <summary>
/// Operational safety switches and numeric guardrails for live execution.
/// </summary>
public sealed class ExecutionSafetyOptions
{
    /// <summary>
    /// Master switch for real-money order submission. Default <c>false</c>.
    /// </summary>
    public bool AllowRealTrading { get; set; }

    /// <summary>
    /// Extra gate for derivative categories. Default <c>false</c>.
    /// </summary>
    public bool AllowDerivativeTrading { get; set; }

    /// <summary>
    /// Whether live order requests require explicit confirmation.
    /// Default <c>true</c>.
    /// </summary>
    public bool RequireExplicitConfirmation { get; set; } = true;

    /// <summary>
    /// Exact phrase required when <see cref="RequireExplicitConfirmation"/> is enabled.
    /// Default <c>ENABLE LIVE TRADING</c>.
    /// </summary>
    public string ConfirmationText { get; set; } = "ENABLE LIVE TRADING";

    /// <summary>
    /// Estimated taker fee as a percent.
    /// Default <c>0.05</c>m (5 bps).
    /// </summary>
    public decimal EstimatedTakerFeePercent { get; set; } = 0.05m;

    /// <summary>
    /// Margin-call proximity window in percent.
    /// Default <c>5</c>m.
    /// </summary>
    public decimal MarginCallProximityPercent { get; set; } = 5m;

    /// <summary>
    /// Buffer multiplier applied to maintenance margin. Default <c>1.2</c>.
    /// </summary>
    public decimal MaintenanceMarginBufferMultiplier { get; set; } = 1.2m;

    /// <summary>
    /// Whether positions should be closed when approaching a margin call.
    /// Default <c>false</c>.
    /// </summary>
    public bool AutoCloseOnMarginCall { get; set; }
}
