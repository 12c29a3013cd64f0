/*
 * Tracks a backtest balance. Each trade id begins by getting its stake and ends by reporting an
 * amount that updates the balance. Candle close times are also passed in.
 */
using System;
using Dalnono.Domain.Market;
using Dalnono.Domain.Trading;

namespace Dalnono.Application.Backtest.Abstractions
{
    public interface IBacktestPositionSizer
    {
        decimal BeginTradeAndGetBetMoney(Ulid tradeId, double martingaleNumber, int failedCount);

        void EndTradeAndUpdateBalance(Ulid tradeId, decimal amount);

        decimal GetBalance();

        void NotifyCandleCloseTime(DateTimeOffset candleCloseTime);
    }
}
