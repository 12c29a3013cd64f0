/*
 * Plain settings classes describe a billing support contact and a list of plans; every property
 * starts with a value, so unset text is empty, lists are empty and nothing is null.
 */
namespace Dalnono.Host.Configuration;

public sealed class BillingOptions
{
    public BillingSupportOptions Support { get; set; } = new();

    public List<BillingPlanOptions> Plans { get; set; } = new();
}

public sealed class BillingSupportOptions
{
    /// <summary>
    /// Support starts enabled unless this is set to false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string WeChatId { get; set; } = "example-helpdesk";
    public string QrImageUrl { get; set; } = string.Empty;
    public string WorkingHours { get; set; } = string.Empty;
    public List<string> WorkflowSteps { get; set; } = new();
    public string QrHint { get; set; } = string.Empty;
}

public sealed class BillingPlanOptions
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Recommended { get; set; }
    /// <summary>
    /// Prices are kept only as display text, so no amount is computed from them.
    /// </summary>
    public string MonthlyPriceLabel { get; set; } = string.Empty;
    public string YearlyPriceLabel { get; set; } = string.Empty;
    /// <summary>
    /// An unset plan lasts 30 days and allows one device.
    /// </summary>
    public int DurationDays { get; set; } = 30;
    public string Description { get; set; } = string.Empty;
    public int DeviceLimit { get; set; } = 1;
    public string MaxRobotLabel { get; set; } = string.Empty;
    public List<string> Highlights { get; set; } = new();
}
