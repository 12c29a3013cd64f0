/*
 * Sizes backtest trades from a fixed stake that grows by the martingale factor after each loss. It
 * keeps two balances: Balance drops when a stake is handed out and rises when the returned amount
 * comes back, while CalculationBalance moves only when a trade ends, by its net result. Each begun
 * trade's stake is remembered by id until EndTradeAndUpdateBalance settles it.
 */
using Dalnono.Application.Backtest.Abstractions;
using Microsoft.Extensions.Logging;

/// <summary>
/// Simple fixed-amount position sizer that implements martingale strategy.
/// Bet amount = StakeAmount * (martingaleNumber ^ failedCount)
/// </summary>
public class FixedAmountPositionSizer : IBacktestPositionSizer
{
    private readonly ILogger<FixedAmountPositionSizer> _logger;
    private readonly Dictionary<Ulid, decimal> _tradeAmounts = [];

    public decimal Balance { get; private set; }
    public decimal CalculationBalance { get; private set; }
    public decimal StakeAmount { get; }

    public FixedAmountPositionSizer(
        decimal initialCapital,
        decimal stakeAmount,
        ILogger<FixedAmountPositionSizer>? logger = null)
    {
        Balance = initialCapital;
        CalculationBalance = initialCapital;
        StakeAmount = stakeAmount;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<FixedAmountPositionSizer>.Instance;
    }

    public decimal BeginTradeAndGetBetMoney(Ulid tradeId, double martingaleNumber, int failedCount)
    {
        // For example, a stake of 100, factor 2 and three losses gives 100 × 2³ = 800; with no
        // losses it is the plain stake. A power outside decimal's range makes the cast throw
        // OverflowException.
        var currentStake = StakeAmount * (decimal)Math.Pow(martingaleNumber, failedCount);

        if (Balance < currentStake)
        {
            return 0m; // Insufficient balance
        }

        Balance -= currentStake;
        // Add throws if the same trade id is begun twice without being ended.
        _tradeAmounts.Add(tradeId, currentStake);

        _logger.LogInformation("Begin trade. TradeId={TradeId}, Amount={Amount}, Balance={Balance}",
            tradeId, currentStake, Balance);

        return currentStake;
    }

    public void EndTradeAndUpdateBalance(Ulid tradeId, decimal amount)
    {
        if (!_tradeAmounts.TryGetValue(tradeId, out var tradeAmount))
        {
            throw new InvalidOperationException($"Trade amount not found for tradeId: {tradeId}");
        }

        // For example, start 1000 with a stake of 100 returned as 150: Balance goes 900 then 1050,
        // and CalculationBalance goes 1000 then 1050. Removing the id makes a second end for it
        // throw.
        CalculationBalance = CalculationBalance - tradeAmount + amount;
        Balance += amount;
        _tradeAmounts.Remove(tradeId);

        _logger.LogInformation(
            "End trade. TradeId={TradeId}, ReturnedAmount={ReturnedAmount}, Balance={Balance}, CalculationBalance={CalculationBalance}",
            tradeId, amount, Balance, CalculationBalance);
    }

    public decimal GetBalance()
    {
        return CalculationBalance;
    }

    /// <summary>
    /// 向前测试推进器：订阅已收盘 K 线时间。固定金额推进器没有外部锁定金额，无需任何处理。
    /// </summary>
    public void NotifyCandleCloseTime(DateTimeOffset candleCloseTime)
    {
        // 固定金额推进器 BeginTradeAndGetBetMoney 实时自给自足地检查 Balance，无需推进。
    }
}
