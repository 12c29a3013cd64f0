// Stand-in for the matching engines and account ledgers of Binance spot, Binance USD-M and OKX:
// orders fill against the price model, balances and positions are kept in memory per API key.
namespace ExchangeStandIn;

/// <summary>
/// Every order fills whole: a market order (or a limit order that crosses) at once at the current model
/// price; a resting limit order at its limit price once the model price crosses it; a stop/take-profit
/// market order at the model price once triggered. Fees: spot 0.1% of what is received, USD-M 0.04%,
/// OKX swaps 0.05% of the notional. All state sits behind <see cref="Gate"/>.
/// </summary>
internal sealed class AccountBook
{
    public readonly object Gate = new();
    private long _nextOrderId = 8_000_001, _nextTradeId = 500_001;
    private readonly Dictionary<(string Venue, string Key), Account> _accounts = new();
    private readonly Dictionary<(string Venue, long Id), BookOrder> _orders = new();
    private readonly List<BookOrder> _open = new();

    /// <summary>Raised (inside the gate) after an order is accepted, filled, canceled or expired.</summary>
    public event Action<BookOrder>? OrderUpdated;

    /// <summary>Raised (inside the gate) after balances or positions of (venue, apiKey) change.</summary>
    public event Action<string, string>? AccountUpdated;

    public Account Get(string venue, string apiKey)
    {
        lock (Gate)
            return _accounts.TryGetValue((venue, apiKey), out var a) ? a : _accounts[(venue, apiKey)] = new Account();
    }

    public BookOrder? Find(string venue, string apiKey, long? id, string? clientId)
    {
        lock (Gate)
        {
            if (id is { } i)
                return _orders.TryGetValue((venue, i), out var o) && o.ApiKey == apiKey ? o : null;
            return _orders.Values.Where(o => o.Venue == venue && o.ApiKey == apiKey && o.ClientId == clientId).MaxBy(o => o.Id);
        }
    }

    public List<BookOrder> Open(string venue, string apiKey)
    {
        lock (Gate)
            return _open.Where(o => o.Venue == venue && o.ApiKey == apiKey).ToList();
    }

    /// <summary>
    /// Accepts or rejects an order. Returns null when accepted, else the reason as (code, message) in the
    /// venue's own words, e.g. Binance (-2010, "Account has insufficient balance for requested action.").
    /// </summary>
    public (string Code, string Message)? Place(BookOrder o)
    {
        lock (Gate)
        {
            var now = PriceModel.Now;
            var px = PriceModel.Last(o.Spec);
            if (o.ClientId.Length > 0 && _open.Any(x => x.Venue == o.Venue && x.ApiKey == o.ApiKey && x.ClientId == o.ClientId))
                return o.Venue == "okx" ? ("51016", "Duplicated clOrdId") : ("-2010", "Duplicate order sent.");
            var crosses = o.Side == "BUY" ? o.Price >= px : o.Price <= px;
            var marketable = o.Type is "MARKET" or "market" || (o.Type is "LIMIT" or "limit" or "ioc" or "fok" && crosses);
            if (o.Type is "LIMIT_MAKER" or "post_only" && crosses)
                return o.Venue == "okx" ? ("51006", "Order price is not within the price limit") : ("-2010", "Order would immediately match and take.");
            if (o.Type is "STOP_MARKET" or "TAKE_PROFIT_MARKET")
            {
                var rising = (o.Type == "STOP_MARKET") == (o.Side == "BUY"); // triggers when the price rises to the stop
                if (rising ? px >= o.StopPrice : px <= o.StopPrice)
                    return ("-2021", "Order would immediately trigger.");
            }

            o.Id = _nextOrderId++;
            if (o.ClientId.Length == 0 && o.Venue != "okx") o.ClientId = "standin" + o.Id;
            o.Created = o.Updated = now;

            if (marketable)
            {
                var err = Fill(o, px, now, dryRun: true);
                if (err is not null) return err;
                _orders[(o.Venue, o.Id)] = o;
                o.ExecType = "NEW";
                OrderUpdated?.Invoke(o);
                Fill(o, px, now, dryRun: false);
                return null;
            }
            if (o.Type is "ioc" or "fok" || o.TimeInForce is "IOC" or "FOK")
            {
                _orders[(o.Venue, o.Id)] = o;
                o.Status = o.ExecType = "EXPIRED";
                OrderUpdated?.Invoke(o);
                return null;
            }

            var lockErr = Reserve(o, now);
            if (lockErr is not null) return lockErr;
            _orders[(o.Venue, o.Id)] = o;
            _open.Add(o);
            o.ExecType = "NEW";
            OrderUpdated?.Invoke(o);
            if (o.LockedAmount > 0) AccountUpdated?.Invoke(o.Venue, o.ApiKey);
            return null;
        }
    }

    /// <summary>Cancels an open order; false when it is not open any more.</summary>
    public bool Cancel(BookOrder o)
    {
        lock (Gate)
        {
            if (!o.IsOpen) return false;
            Release(o);
            _open.Remove(o);
            o.Status = o.ExecType = "CANCELED";
            o.Updated = PriceModel.Now;
            OrderUpdated?.Invoke(o);
            AccountUpdated?.Invoke(o.Venue, o.ApiKey);
            return true;
        }
    }

    /// <summary>Fills resting orders the model price has crossed; called a few times a second.</summary>
    public void Match()
    {
        lock (Gate)
        {
            var now = PriceModel.Now;
            foreach (var o in _open.ToList())
            {
                var px = PriceModel.Last(o.Spec);
                var buy = o.Side == "BUY";
                var hit = o.Type switch
                {
                    "STOP_MARKET" => buy ? px >= o.StopPrice : px <= o.StopPrice,
                    "TAKE_PROFIT_MARKET" => buy ? px <= o.StopPrice : px >= o.StopPrice,
                    _ => buy ? px <= o.Price : px >= o.Price
                };
                if (!hit) continue;
                _open.Remove(o);
                Release(o);
                var fillPx = o.Type is "STOP_MARKET" or "TAKE_PROFIT_MARKET" ? px : o.Price;
                if (Fill(o, fillPx, now, dryRun: true) is not null)
                {
                    o.Status = o.ExecType = "EXPIRED";
                    o.Updated = now;
                    OrderUpdated?.Invoke(o);
                    continue;
                }
                Fill(o, fillPx, now, dryRun: false);
            }
        }
    }

    /// <summary>Closes a whole OKX position at market; null when there is none.</summary>
    public BookOrder? ClosePosition(string apiKey, SymbolSpec spec, string instId, string posSide, string mgnMode)
    {
        lock (Gate)
        {
            var acc = Get("okx", apiKey);
            if (!acc.Positions.TryGetValue(instId + "|" + posSide, out var p) || p.Amount == 0) return null;
            var o = new BookOrder
            {
                Venue = "okx", ApiKey = apiKey, Spec = spec, Symbol = instId, Side = p.Amount > 0 ? "SELL" : "BUY", Type = "market",
                Quantity = Math.Abs(p.Amount) / spec.ContractValue, IsSwap = true, PosSide = posSide, TdMode = mgnMode, ReduceOnly = true
            };
            return Place(o) is null ? o : null;
        }
    }

    /// <summary>Base quantity this order trades at <paramref name="price"/>.</summary>
    private static decimal BaseQuantity(BookOrder o, decimal price)
    {
        if (o.IsSwap) return o.Quantity * o.Spec.ContractValue;
        if (o.QuoteSized) return Math.Floor(o.Quantity / price / o.Spec.Step) * o.Spec.Step;
        return o.Quantity;
    }

    private string PositionKey(BookOrder o) => o.Venue == "okx" ? o.Symbol + "|" + o.PosSide : o.Symbol;

    /// <summary>Signed base change of the position; close-position orders take the whole position.</summary>
    private decimal Delta(BookOrder o, Account acc, decimal price)
    {
        var pos = acc.Pos(PositionKey(o));
        var qty = o.ClosePosition ? Math.Abs(pos.Amount) : BaseQuantity(o, price);
        return o.Side == "BUY" ? qty : -qty;
    }

    /// <summary>Checks (dryRun) or books a whole fill at <paramref name="price"/>.</summary>
    private (string, string)? Fill(BookOrder o, decimal price, long now, bool dryRun)
    {
        var acc = Get(o.Venue, o.ApiKey);
        var okx = o.Venue == "okx";
        if (o.Venue == "spot" || (okx && !o.IsSwap))
        {
            var qty = BaseQuantity(o, price);
            var quote = qty * price;
            if (qty <= 0)
                return okx ? ("51020", "Your order should meet or exceed the minimum order amount.") : ("-1013", "Filter failure: LOT_SIZE");
            var b = acc.Bal(o.Spec.Base);
            var q = acc.Bal(o.Spec.Quote);
            if (o.Side == "BUY" ? q.Free < quote : b.Free < qty)
                return okx ? ("51008", $"Order failed. Insufficient {(o.Side == "BUY" ? o.Spec.Quote : o.Spec.Base)} balance in account.")
                           : ("-2010", "Account has insufficient balance for requested action.");
            if (dryRun) return null;
            var fee = Math.Round((o.Side == "BUY" ? qty : quote) * 0.001m, 8);
            if (o.Side == "BUY") { q.Free -= quote; b.Free += qty - fee; o.FeeAsset = o.Spec.Base; }
            else { b.Free -= qty; q.Free += quote - fee; o.FeeAsset = o.Spec.Quote; }
            Book(o, qty, price, fee, 0, now);
            return null;
        }

        var key = PositionKey(o);
        var pos = acc.Pos(key);
        var delta = Delta(o, acc, price);
        var reduces = pos.Amount != 0 && Math.Sign(pos.Amount) != Math.Sign(delta);
        if (okx && o.PosSide is "long" or "short")
        {
            // Long/short mode: buy opens long, sell closes it; sell opens short, buy closes it.
            var opening = (o.PosSide == "long") == (o.Side == "BUY");
            if (!opening && pos.Amount == 0)
                return ("51169", "Order failed because you don't have any positions in this direction for this contract to reduce or close.");
            if (!opening) delta = Math.Sign(delta) * Math.Min(Math.Abs(delta), Math.Abs(pos.Amount));
            reduces = !opening;
        }
        if (o.ReduceOnly || o.ClosePosition)
        {
            if (!reduces)
                return okx ? ("51169", "Order failed because you don't have any positions in this direction for this contract to reduce or close.")
                           : ("-2022", "ReduceOnly Order is rejected.");
            delta = Math.Sign(delta) * Math.Min(Math.Abs(delta), Math.Abs(pos.Amount));
        }
        if (delta == 0)
            return okx ? ("51000", "Parameter sz error") : ("-4003", "Quantity less than or equal to zero.");
        var usdt = acc.Bal("USDT");
        var growth = Math.Max(0, Math.Abs(pos.Amount + delta) - Math.Abs(pos.Amount));
        if (growth > 0 && growth * price / acc.LeverageOf(o.Symbol) > Available(acc, o.Venue))
            return okx ? ("51008", "Order failed. Insufficient USDT margin in account.") : ("-2019", "Margin is insufficient.");
        if (dryRun) return null;

        var realized = 0m;
        var abs = Math.Abs(delta);
        if (pos.Amount == 0 || Math.Sign(pos.Amount) == Math.Sign(delta))
        {
            pos.Entry = (Math.Abs(pos.Amount) * pos.Entry + abs * price) / (Math.Abs(pos.Amount) + abs);
            pos.Amount += delta;
        }
        else
        {
            var closing = Math.Min(abs, Math.Abs(pos.Amount));
            realized = closing * (price - pos.Entry) * Math.Sign(pos.Amount);
            pos.Amount += delta;
            if (pos.Amount == 0) pos.Entry = 0;
            else if (Math.Sign(pos.Amount) == Math.Sign(delta)) pos.Entry = price;
        }
        pos.Entry = Math.Round(pos.Entry, 8);
        pos.Updated = now;
        var feeRate = okx ? 0.0005m : 0.0004m;
        var feeAmt = Math.Round(abs * price * feeRate, 8);
        usdt.Free += realized - feeAmt;
        o.FeeAsset = "USDT";
        o.RealizedPnl = Math.Round(realized, 8);
        Book(o, abs, price, feeAmt, realized, now);
        return null;
    }

    private void Book(BookOrder o, decimal qty, decimal price, decimal fee, decimal realized, long now)
    {
        o.ExecutedBase = qty;
        o.ExecutedQuote = qty * price;
        o.AvgPrice = price;
        o.Fee = fee;
        o.TradeId = _nextTradeId++;
        o.Status = "FILLED";
        o.ExecType = "TRADE";
        o.Updated = now;
        Get(o.Venue, o.ApiKey).Updated = now;
        OrderUpdated?.Invoke(o);
        AccountUpdated?.Invoke(o.Venue, o.ApiKey);
    }

    /// <summary>Margin free for new positions: USDT + unrealized PnL - initial margin of open positions.</summary>
    public decimal Available(Account acc, string venue)
    {
        lock (Gate)
        {
            var used = 0m;
            var upl = 0m;
            foreach (var (key, p) in acc.Positions)
            {
                if (p.Amount == 0) continue;
                var sym = key.Split('|')[0];
                var spec = SymbolSpec.Find(sym);
                if (spec is null) continue;
                var mark = PriceModel.Last(spec);
                used += Math.Abs(p.Amount) * mark / acc.LeverageOf(sym);
                upl += (mark - p.Entry) * p.Amount;
            }
            return acc.Bal("USDT").Free + upl - used;
        }
    }

    /// <summary>Locks the funds a resting spot order needs (Binance locked / OKX frozen).</summary>
    private (string, string)? Reserve(BookOrder o, long now)
    {
        if (o.Venue == "usdm" || o.IsSwap) return null; // margin venues check margin at fill time
        var acc = Get(o.Venue, o.ApiKey);
        var (asset, amount) = o.Side == "BUY" ? (o.Spec.Quote, o.Quantity * o.Price) : (o.Spec.Base, o.Quantity);
        var bal = acc.Bal(asset);
        if (bal.Free < amount)
            return o.Venue == "okx" ? ("51008", $"Order failed. Insufficient {asset} balance in account.")
                                    : ("-2010", "Account has insufficient balance for requested action.");
        bal.Free -= amount;
        bal.Locked += amount;
        o.LockedAsset = asset;
        o.LockedAmount = amount;
        return null;
    }

    private void Release(BookOrder o)
    {
        if (o.LockedAmount == 0) return;
        var bal = Get(o.Venue, o.ApiKey).Bal(o.LockedAsset);
        bal.Locked -= o.LockedAmount;
        bal.Free += o.LockedAmount;
        o.LockedAmount = 0;
    }
}
