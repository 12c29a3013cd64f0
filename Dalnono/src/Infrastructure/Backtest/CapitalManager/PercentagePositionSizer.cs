/*
 * Sizes backtest trades as a fraction of CalculationBalance, multiplied by martingaleNumber raised
 * to failedCount. Stakes are stored per trade id so they can be settled at close. Balance holds
 * uncommitted cash, while CalculationBalance changes only when a trade ends. Candle close times
 * are ignored.
 */
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Backtest;

namespace Dalnono.Infrastructure.Backtest.CapitalManager;
/// <summary>
/// 资金  按比例
/// </summary>
public class PercentagePositionSizer : IBacktestPositionSizer {
    public decimal Balance { get; private set; }
    public decimal CalculationBalance { get; private set; }
    public decimal Percentage { get; }

    private readonly Dictionary<Ulid, decimal> _tradeAmounts = new();
    public PercentagePositionSizer(decimal initialCapital, decimal percentage) {
        Balance = initialCapital;
        CalculationBalance = initialCapital;
        // Values above 1 are read as percents, so 5 becomes 0.05 while 0.05 stays unchanged.
        // Exactly 1 means the whole balance.
        Percentage = percentage > 1 ? percentage / 100 : percentage;
    }

    public decimal BeginTradeAndGetBetMoney(Ulid tradeId, double martingaleNumber, int failedCount) {
        // Example: CalculationBalance 1000, Percentage 0.02, martingaleNumber 2 and failedCount 2
        // give 1000 × 0.02 × 4 = 80. The power is computed in double before conversion to decimal.
        var amount = CalculationBalance * Percentage * (decimal)Math.Pow(martingaleNumber, failedCount);
        // If free cash cannot cover the stake, 0 is returned and nothing is recorded.
        if (Balance < amount) {
            return 0;
        }

        Balance -= amount;
        _tradeAmounts.Add(tradeId, amount);
        return amount;
    }
    public void EndTradeAndUpdateBalance(Ulid tradeId, decimal amount) {
        var succeeded = _tradeAmounts.TryGetValue(tradeId, out var storedAmount);
        if (!succeeded) {
            throw new InvalidOperationException($"Trade amount not found for tradeId: {tradeId}");
        }

        // Swapping the stake for the returned amount moves CalculationBalance by exactly the
        // trade's profit or loss.
        CalculationBalance = CalculationBalance - storedAmount + amount;
        Balance += amount;
        _tradeAmounts.Remove(tradeId);
    }

    public decimal GetBalance() => CalculationBalance;

    public void NotifyCandleCloseTime(DateTimeOffset candleCloseTime) {
    }
}
