/*
 * Tracks a backtest account's cash, its positions per instrument and the latest mark prices, all
 * keyed by a case-insensitive "market::symbol" string. ApplyFill moves cash by the fill's signed
 * notional and fee, and replaces the stored position with the one returned by Position.ApplyFill.
 * It then marks that instrument, which recomputes equity. Equity is cash plus quantity times mark
 * for every position that has a mark, and it is recomputed only when a mark price is set.
 * CreateSnapshot copies this state into position snapshots sorted by market and symbol.
 */
using Dalnono.Domain.Portfolio;
using Dalnono.Domain.Trading;

namespace Dalnono.Backtest.Portfolio;

public sealed class BacktestPortfolioService
{
    /// <summary>
    /// Ignoring case means "NYSE::aapl" and "nyse::AAPL" share one entry.
    /// </summary>
    private readonly Dictionary<string, Position> _positions =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A position key missing here is left out of equity and shows null mark and market value in
    /// snapshots.
    /// </summary>
    private readonly Dictionary<string, decimal> _markPrices =
        new(StringComparer.OrdinalIgnoreCase);

    public decimal Cash { get; private set; }
    public decimal Equity { get; private set; }

    public BacktestPortfolioService(decimal initialCash)
    {
        if (initialCash < 0m)
            throw new ArgumentOutOfRangeException(
                nameof(initialCash),
                "Initial cash cannot be negative.");

        Cash = initialCash;
        Equity = initialCash;
    }

    public Position GetPosition(string market, string symbol)
    {
        if (string.IsNullOrWhiteSpace(market))
            throw new ArgumentException("Market is required.", nameof(market));

        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("Symbol is required.", nameof(symbol));

        string key = CreatePositionKey(market, symbol);

        // Looking up an unknown instrument stores a zero position, so it later appears in
        // snapshots even if it was never traded.
        if (!_positions.TryGetValue(key, out Position? position))
        {
            position = new Position(market, symbol, 0m, 0m);
            _positions[key] = position;
        }

        return position;
    }

    public void ApplyFill(Fill fill, decimal markPrice)
    {
        if (fill is null)
            throw new ArgumentNullException(nameof(fill));

        if (fill.Quantity <= 0m)
            throw new InvalidOperationException(
                "Fill quantity must be greater than zero.");

        // Any side other than Buy counts as a sell. Example: buying 2 at 100 with fee 1 lowers
        // cash by 201, and selling the same raises it by 199.
        decimal signedQuantity =
            fill.Side == OrderSide.Buy
                ? fill.Quantity
                : -fill.Quantity;

        Cash -= signedQuantity * fill.Price;
        Cash -= fill.Fee;

        Position currentPosition =
            GetPosition(fill.Market, fill.Symbol);

        string key =
            CreatePositionKey(fill.Market, fill.Symbol);

        // The result of Position.ApplyFill is written back here, so the stored entry changes only
        // through this assignment.
        _positions[key] =
            currentPosition.ApplyFill(fill);

        // The given mark overwrites any earlier mark for this instrument, so equity reflects the
        // fill at once.
        MarkToMarket(
            fill.Market,
            fill.Symbol,
            markPrice);
    }

    public void MarkToMarket(
        string market,
        string symbol,
        decimal price)
    {
        if (string.IsNullOrWhiteSpace(market))
            throw new ArgumentException("Market is required.", nameof(market));

        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("Symbol is required.", nameof(symbol));

        string key =
            CreatePositionKey(market, symbol);

        // The price is stored as given, without a range check.
        _markPrices[key] = price;

        RecalculateEquity();
    }

    public PortfolioSnapshot CreateSnapshot(
        DateTimeOffset timestamp)
    {
        var positions =
            new List<PositionSnapshot>(
                _positions.Count);

        // Sorting by market, then symbol, keeps snapshot order independent of dictionary order.
        foreach (Position position in _positions.Values
                     .OrderBy(x => x.Market)
                     .ThenBy(x => x.Symbol))
        {
            string key =
                CreatePositionKey(
                    position.Market,
                    position.Symbol);

            // TryGetValue yields 0 when the key is absent, so ContainsKey below tells a real zero
            // mark apart from a missing one.
            _markPrices.TryGetValue(
                key,
                out decimal markPrice);

            decimal? marketValue =
                _markPrices.ContainsKey(key)
                    ? position.Quantity * markPrice
                    : null;

            positions.Add(
                new PositionSnapshot
                {
                    Market = position.Market,
                    Symbol = position.Symbol,
                    Quantity = position.Quantity,
                    AveragePrice = position.AveragePrice,

                    MarkPrice =
                        _markPrices.ContainsKey(key)
                            ? markPrice
                            : null,

                    MarketValue = marketValue
                });
        }

        return new PortfolioSnapshot
        {
            Timestamp = timestamp,
            Cash = Cash,
            Equity = Equity,
            Positions = positions
        };
    }

    /// <summary>
    /// Example: with cash 800, 2 units marked at 110 and one unmarked position, equity is 800 + 220
    /// = 1020.
    /// </summary>
    private void RecalculateEquity()
    {
        decimal positionValue = 0m;

        foreach (var item in _positions)
        {
            if (_markPrices.TryGetValue(
                    item.Key,
                    out decimal price))
            {
                positionValue +=
                    item.Value.Quantity * price;
            }
        }

        Equity = Cash + positionValue;
    }

    private static string CreatePositionKey(
        string market,
        string symbol) =>
        $"{market}::{symbol}";
}
