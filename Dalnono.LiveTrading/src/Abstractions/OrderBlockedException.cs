/*
 * Carries a stable Reason code alongside the human-readable message, so callers can branch on
 * Reason instead of parsing the message text.
 */
namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 订单被策略或硬风控拦截时抛出，Reason 使用稳定代码以便调用方做恢复/告警分流。
/// </summary>
public sealed class OrderBlockedException : Exception
{
    /// <summary>稳定拦截代码。</summary>
    public string Reason { get; }

    public OrderBlockedException(string reason, string message) : base(message)
    {
        Reason = reason;
    }

    public OrderBlockedException(string reason, string message, Exception innerException) : base(message, innerException)
    {
        Reason = reason;
    }
}
