/*
 * Records one finished backtest trade: symbol, entry and exit rates, size and stake, fees, profit
 * figures, duration and dates, leverage and direction, plus the info texts gathered at open and
 * close. BacktestResult reads these fields to build its trade summaries and its totals.
 */
using Dalnono.Domain.Backtest.Enums;

namespace Dalnono.Domain.Backtest;

public class BackTestTradeResult
{
    public string Symbol { get; set; } = string.Empty;

    public decimal OpenRate { get; set; }
    public decimal CloseRate { get; set; }

    public List<string> OpenInfos { get; set; } = new();
    public List<string> CloseInfos { get; set; } = new();

    public decimal Quantity { get; set; }
    public decimal StakeAmount { get; set; }
    public decimal CapitalWhenCloseTrade { get; set; }

    public decimal Fees { get; set; }
    public decimal Profit { get; set; }
    public decimal ProfitPercentage { get; set; }
    public decimal ProfitPercentageRelativeToTotal { get; set; }

    public int Duration { get; set; }
    public DateTimeOffset BeginDate { get; set; }
    public DateTimeOffset EndDate { get; set; }

    public int Leverage { get; set; }
    /// <summary>
    /// Stays None until a close reason is set on the trade.
    /// </summary>
    public CloseTradeReason CloseTradeReason { get; set; } = CloseTradeReason.None;
    public TradeDirection TradeDirection { get; set; }
}
