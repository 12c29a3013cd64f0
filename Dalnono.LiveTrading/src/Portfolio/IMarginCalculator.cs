namespace Dalnono.LiveTrading.Portfolio;

/// <summary>
/// 按交易所/产品类型计算保证金与强平价的接口。
/// </summary>
public interface IMarginCalculator
{
    /// <summary>计算持仓保证金估算。</summary>
    MarginEstimate Calculate(string exchange, string marketType, string symbol, decimal quantity, decimal price, int leverage);

    /// <summary>计算初始保证金。</summary>
    decimal CalculateInitialMargin(string exchange, string marketType, string symbol, decimal quantity, decimal price, int leverage);

    /// <summary>计算维持保证金。</summary>
    decimal CalculateMaintenanceMargin(string exchange, string marketType, string symbol, decimal quantity, decimal price, int leverage);

    /// <summary>计算理论强平价；无杠杆或不需要返回 null。</summary>
    decimal? CalculateLiquidationPrice(string exchange, string marketType, string symbol, decimal quantity, decimal price, int leverage);
}
