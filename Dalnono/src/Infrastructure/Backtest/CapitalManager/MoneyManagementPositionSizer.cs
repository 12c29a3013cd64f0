/*
 * Sizes backtest trades by asking a money-management service for each order size while keeping two
 * balances. Balance is cash not currently staked. CalculationBalance is the figure used for
 * sizing, and it moves only when a trade closes. Starting a trade records its stake by trade id
 * and deducts it; ending the trade looks up that stake, credits the returned amount and reports
 * profit or loss to the service. The default service reads time from a clock delegate that
 * NotifyCandleCloseTime writes.
 */
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Domain.Trading;

namespace Dalnono.Infrastructure.Backtest.CapitalManager;
/// <summary>
/// Adapts shared money-management rules to the backtest position-sizer protocol.
/// </summary>
public sealed class MoneyManagementPositionSizer : IBacktestPositionSizer {
    private readonly MoneyManagementConfig _config;
    private readonly MoneyManagementState _state;
    private MoneyManagementSummary _summary;
    private readonly IMoneyManagementService _service;
    private readonly Func<DateTimeOffset> _clockReader;
    private readonly Action<DateTimeOffset> _clockWriter;
    /// <summary>
    /// Holds the stake of each open trade. Add throws on a duplicate trade id, and an entry is
    /// removed when its trade ends.
    /// </summary>
    private readonly Dictionary<Ulid, decimal> _tradeAmounts = new();

    public MoneyManagementPositionSizer(decimal initialCapital, MoneyManagementConfig config,
        MoneyManagementSummary summary, IMoneyManagementService? service = null,
        Func<DateTimeOffset>? clockReader = null, Action<DateTimeOffset>? clockWriter = null) {
        Balance = initialCapital;
        CalculationBalance = initialCapital;
        _config = config.Normalize(config.BaseOrderSize);
        _summary = summary;
        _summary.SyncConfig(_config);
        _state = new MoneyManagementState();
        // An external clock is used only when both delegates are supplied. Otherwise both fall
        // back to one private cell, so the reader always sees what the writer stored.
        if (clockReader is not null && clockWriter is not null) {
            _clockReader = clockReader;
            _clockWriter = clockWriter;
        }
        else {
            var clock = new InternalClockCell();
            _clockReader = clock.Reader;
            _clockWriter = clock.Write;
        }
        _service = service ?? new MoneyManagementService(_clockReader);
    }
    public void NotifyCandleCloseTime(DateTimeOffset candleCloseTime) => _clockWriter(candleCloseTime);

    public decimal Balance { get; private set; }
    public decimal CalculationBalance { get; private set; }
    public MoneyManagementSummary CurrentSummary => _summary;
    /// <summary>
    /// The service sizes from CalculationBalance rather than Balance, so stakes still open do not
    /// shrink the next order. A null updated summary keeps the previous one.
    /// </summary>
    public decimal BeginTradeAndGetBetMoney(Ulid tradeId, double martingaleNumber, int failedCount) {
        var (calculation, updatedSummary) = _service.CalculateNextOrderSize(_config, _state, CalculationBalance, _summary);
        _summary = updatedSummary ?? _summary;
        var amount = calculation.OrderSize;
        // A non-positive size, or one larger than free cash (for example 150 against a Balance of
        // 100), returns 0 and records nothing. Ending that trade id later therefore throws.
        if (amount <= 0 || Balance < amount)
            return 0;
        Balance -= amount;
        _tradeAmounts.Add(tradeId, amount);
        return amount;
    }
    public void EndTradeAndUpdateBalance(Ulid tradeId, decimal amount) {
        if (!_tradeAmounts.TryGetValue(tradeId, out var storedAmount)) throw new InvalidOperationException($"Trade amount not found for tradeId: {tradeId}");
        // Example: a stake of 50 returned as 60 gives pl = 10, and CalculationBalance rises by 10.
        // Balance, already reduced by 50 when the trade began, rises by 60.
        var pl = amount - storedAmount;
        CalculationBalance = CalculationBalance - storedAmount + amount;
        Balance += amount; _tradeAmounts.Remove(tradeId);
        _service.UpdateAfterTradeClosed(_config, _state, pl);
    }
    public decimal GetBalance() => CalculationBalance;

    /// <summary>Backtest-only mutable clock carrier. Not thread-safe; not shared; not persisted.</summary>
    private sealed class InternalClockCell {
        private DateTimeOffset _value;
        public Func<DateTimeOffset> Reader => () => _value;
        public Action<DateTimeOffset> Write => value => _value = value;
    }
}
