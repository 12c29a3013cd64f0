// Stand-in for the Binance REST APIs: spot (api.binance.com / data-api.binance.vision, /api/v3 and
// /sapi/v1), USD-M futures (fapi.binance.com, /fapi) and a little of COIN-M (dapi.binance.com, /dapi).
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ExchangeStandIn;

/// <summary>
/// Binance REST routes. Public market routes need nothing; listenKey routes need X-MBX-APIKEY; account and
/// order routes are signed (see <see cref="BinanceRequest.Verify"/>). Errors are {"code":-NNNN,"msg":...}.
/// </summary>
internal static class BinanceRoutes
{
    /// <summary>listenKey -> (venue spot|usdm|coinm, API key); read by the user-data WebSocket.</summary>
    public static readonly ConcurrentDictionary<string, (string Venue, string ApiKey)> ListenKeys = new();

    public static void Map(WebApplication app, AccountBook book)
    {
        foreach (var (prefix, venue) in new[] { ("/api/v3", "spot"), ("/fapi/v1", "usdm"), ("/dapi/v1", "coinm") })
        {
            app.MapGet(prefix + "/ping", () => Json.Reply(new { }));
            app.MapGet(prefix + "/time", () => Json.Reply(new { serverTime = PriceModel.Now }));
            app.MapGet(prefix + "/klines", (HttpContext c) => Klines(c, venue));
            app.MapGet(prefix + "/exchangeInfo", (HttpContext c) => ExchangeInfo(c, venue));
            app.MapGet(prefix + "/ticker/price", (HttpContext c) =>
            {
                var sym = c.Request.Query["symbol"].ToString();
                if (sym.Length == 0)
                    return Json.Reply(SymbolSpec.Listed.Select(s => new { symbol = s, price = Json.D8(PriceModel.Last(SymbolSpec.Find(s)!)), time = PriceModel.Now }).ToArray());
                return SpecOf(sym, venue) is { } spec
                    ? Json.Reply(new { symbol = sym, price = Json.D8(PriceModel.Last(spec)), time = PriceModel.Now })
                    : BinanceRequest.Error(400, -1121, "Invalid symbol.");
            });
        }

        // Spot account and orders.
        Route(app, "GET", "/api/v3/account", true, r => Json.Reply(SpotAccount(book, r.ApiKey)));
        Route(app, "GET", "/sapi/v1/account/apiRestrictions", true, r => Json.Reply(new
        {
            ipRestrict = false, createTime = 1700000000000L, enableReading = true, enableWithdrawals = false, enableInternalTransfer = false,
            enableMargin = false, enableFutures = KeyRule.CanTrade(r.ApiKey), permitsUniversalTransfer = false, enableVanillaOptions = false,
            enableFixApiTrade = false, enableFixReadBytes = false, enableSpotAndMarginTrading = KeyRule.CanTrade(r.ApiKey), enablePortfolioMarginTrading = false
        }));
        ListenKeyRoutes(app, "/api/v3/userDataStream", "spot");
        Route(app, "POST", "/api/v3/order", true, r => PlaceOrder(book, r, "spot"));
        // The test-order route returns an empty object for any signed request without checking
        // side, type, quantity or symbol. Binance validates a test order the way it validates a
        // real one and returns the same errors.
        Route(app, "POST", "/api/v3/order/test", true, r => Json.Reply(new { }));
        Route(app, "GET", "/api/v3/order", true, r => Lookup(book, r, "spot") is { } o ? Json.Reply(SpotOrderJson(o, null)) : UnknownOrder(false));
        Route(app, "DELETE", "/api/v3/order", true, r => CancelOne(book, r, "spot"));
        Route(app, "GET", "/api/v3/openOrders", true, r => Json.Reply(OpenOf(book, r, "spot").Select(o => SpotOrderJson(o, null)).ToArray()));
        Route(app, "DELETE", "/api/v3/openOrders", true, r => CancelAll(book, r, "spot"));
        Route(app, "GET", "/api/v3/myTrades", true, r => Json.Reply(TradesOf(book, r, "spot")));

        // USD-M account, positions and orders.
        foreach (var v in new[] { "v2", "v3" })
        {
            Route(app, "GET", $"/fapi/{v}/account", true, r => Json.Reply(FuturesAccount(book, r.ApiKey)));
            Route(app, "GET", $"/fapi/{v}/balance", true, r => Json.Reply(FuturesBalance(book, r.ApiKey)));
            Route(app, "GET", $"/fapi/{v}/positionRisk", true, r => Json.Reply(FuturesPositions(book, r.ApiKey, r["symbol"], true)));
        }
        ListenKeyRoutes(app, "/fapi/v1/listenKey", "usdm");
        Route(app, "POST", "/fapi/v1/order", true, r => PlaceOrder(book, r, "usdm"));
        Route(app, "GET", "/fapi/v1/order", true, r => Lookup(book, r, "usdm") is { } o ? Json.Reply(FuturesOrderJson(o)) : UnknownOrder(false));
        Route(app, "DELETE", "/fapi/v1/order", true, r => CancelOne(book, r, "usdm"));
        Route(app, "GET", "/fapi/v1/openOrders", true, r => Json.Reply(OpenOf(book, r, "usdm").Select(FuturesOrderJson).ToArray()));
        Route(app, "GET", "/fapi/v1/userTrades", true, r => Json.Reply(TradesOf(book, r, "usdm")));
        // With no symbol this cancels every open USD-M order of the key. Binance makes symbol
        // mandatory on this route.
        Route(app, "DELETE", "/fapi/v1/allOpenOrders", true, r =>
        {
            foreach (var o in OpenOf(book, r, "usdm")) book.Cancel(o);
            return Json.Reply(new { code = 200, msg = "The operation of cancel all open order is done." });
        });
        Route(app, "POST", "/fapi/v1/leverage", true, r =>
        {
            if (r["symbol"] is not { } sym || SpecOf(sym, "usdm") is null) return BinanceRequest.Error(400, -1121, "Invalid symbol.");
            // Any USD-M symbol accepts leverage from 1 to 125, and maxNotionalValue is always
            // 1000000. Binance limits both per symbol through its leverage brackets.
            if (!int.TryParse(r["leverage"], out var lev) || lev < 1 || lev > 125) return BinanceRequest.Error(400, -4028, "Leverage is not valid.");
            lock (book.Gate) book.Get("usdm", r.ApiKey).Leverage[sym] = lev;
            return Json.Reply(new { leverage = lev, maxNotionalValue = "1000000", symbol = sym });
        });
        // Any margin type other than CROSSED gets a success reply but is not stored, so position
        // and account replies still report cross margin. Binance switches the account to the
        // requested type.
        Route(app, "POST", "/fapi/v1/marginType", true, r => r["marginType"] == "CROSSED"
            ? BinanceRequest.Error(400, -4046, "No need to change margin type.")
            : Json.Reply(new { code = 200, msg = "success" }));
        // Hedge mode is always reported off, and no route here changes it. Binance returns the
        // account's actual setting.
        Route(app, "GET", "/fapi/v1/positionSide/dual", true, _ => Json.Reply(new { dualSidePosition = false }));

        // COIN-M: enough for the connectivity checks (no trading).
        Route(app, "GET", "/dapi/v1/account", true, _ => Json.Reply(new
        {
            canDeposit = true, canTrade = true, canWithdraw = true, feeTier = 0, updateTime = 0,
            assets = new[] { new { asset = "BTC", walletBalance = "0.00000000", unrealizedProfit = "0.00000000", marginBalance = "0.00000000", availableBalance = "0.00000000", maxWithdrawAmount = "0.00000000", updateTime = 0 } },
            positions = Array.Empty<object>()
        }));
        ListenKeyRoutes(app, "/dapi/v1/listenKey", "coinm");
    }

    /// <summary>Maps a route that needs the API key (and, when <paramref name="signed"/>, a valid signature).</summary>
    private static void Route(WebApplication app, string method, string path, bool signed, Func<BinanceRequest, IResult> handler)
        => app.MapMethods(path, [method], async (HttpContext c) =>
        {
            var r = await BinanceRequest.ReadAsync(c);
            return r.Verify(signed) ?? handler(r);
        });

    /// <summary>POST creates (or returns the live) listenKey, PUT keeps it alive, DELETE closes it; API key only.</summary>
    private static void ListenKeyRoutes(WebApplication app, string path, string venue)
    {
        // Listen keys here stay live until DELETE removes them. Binance closes a listen key that
        // gets no keepalive for 60 minutes.
        Route(app, "POST", path, false, r =>
        {
            var key = ListenKeys.FirstOrDefault(p => p.Value == (venue, r.ApiKey)).Key
                      ?? RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 60);
            ListenKeys[key] = (venue, r.ApiKey);
            return Json.Reply(new { listenKey = key });
        });
        Route(app, "PUT", path, false, r =>
        {
            var key = r["listenKey"] ?? ListenKeys.FirstOrDefault(p => p.Value == (venue, r.ApiKey)).Key;
            return key is not null && ListenKeys.TryGetValue(key, out var v) && v.ApiKey == r.ApiKey
                ? Json.Reply(venue == "spot" ? new { } : new { listenKey = key })
                : BinanceRequest.Error(400, -1125, "This listenKey does not exist.");
        });
        Route(app, "DELETE", path, false, r =>
        {
            var key = r["listenKey"] ?? ListenKeys.FirstOrDefault(p => p.Value == (venue, r.ApiKey)).Key;
            if (key is not null) ListenKeys.TryRemove(key, out _);
            return Json.Reply(new { });
        });
    }

    private static IResult Klines(HttpContext c, string venue)
    {
        var q = c.Request.Query;
        var sym = q["symbol"].ToString();
        if (sym.Length == 0) return BinanceRequest.Error(400, -1102, "Mandatory parameter 'symbol' was not sent, was empty/null, or malformed.");
        var spec = SpecOf(sym, venue);
        if (spec is null) return BinanceRequest.Error(400, -1121, "Invalid symbol.");
        var iv = KlineInterval.ParseBinance(q["interval"]);
        if (iv is null || (iv.Ms == 1000 && venue != "spot")) return BinanceRequest.Error(400, -1120, "Invalid interval.");
        var max = venue == "spot" ? 1000 : 1500;
        var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, max) : 500;
        long? start = long.TryParse(q["startTime"], out var s) ? s : null, end = long.TryParse(q["endTime"], out var e) ? e : null;
        var now = PriceModel.Now;
        var rows = PriceModel.Series(spec, iv, start, end, limit, now).Select(k => new object[]
        {
            k.OpenTime, spec.Px(k.Open), spec.Px(k.High), spec.Px(k.Low), spec.Px(k.Close), spec.Qty(k.Volume), k.CloseTime,
            spec.Qty(k.QuoteVolume), k.Trades, spec.Qty(k.TakerBuyVolume), spec.Qty(k.TakerBuyQuoteVolume), "0"
        });
        return Json.Reply(rows.ToArray());
    }

    private static IResult ExchangeInfo(HttpContext c, string venue)
    {
        var q = c.Request.Query;
        var names = q["symbol"].Count > 0 ? [q["symbol"].ToString()]
            : q["symbols"].Count > 0 ? q["symbols"].ToString().Trim('[', ']').Split(',').Select(x => x.Trim('"', ' ')).ToArray()
            : venue == "coinm" ? ["BTCUSD_PERP", "ETHUSD_PERP"]
            : SymbolSpec.Listed.Where(s => venue == "spot" || s.EndsWith("USDT") || s.EndsWith("USDC"))
                .Union(Seen.Keys.Where(k => k.Venue == venue).Select(k => k.Symbol)).ToArray();
        var symbols = new List<object>();
        foreach (var name in names)
        {
            var spec = SpecOf(name, venue);
            if (spec is null) return BinanceRequest.Error(400, -1121, "Invalid symbol.");
            var qtyDec = venue == "spot" ? spec.QtyDecimals : spec.FuturesQtyDecimals;
            var step = Json.D8(1m / (decimal)Math.Pow(10, qtyDec));
            var filters = new object[]
            {
                new { filterType = "PRICE_FILTER", minPrice = Json.D8(spec.Tick), maxPrice = "1000000.00000000", tickSize = Json.D8(spec.Tick) },
                new { filterType = "LOT_SIZE", minQty = step, maxQty = "9000000.00000000", stepSize = step },
                new { filterType = "MARKET_LOT_SIZE", minQty = step, maxQty = "9000000.00000000", stepSize = step },
                venue == "spot" ? (object)new { filterType = "NOTIONAL", minNotional = "5.00000000", applyMinToMarket = true, maxNotional = "9000000.00000000", applyMaxToMarket = false, avgPriceMins = 5 }
                                : new { filterType = "MIN_NOTIONAL", notional = "5" },
            };
            symbols.Add(venue == "spot"
                ? new
                {
                    symbol = name, status = "TRADING", baseAsset = spec.Base, baseAssetPrecision = 8, quoteAsset = spec.Quote, quotePrecision = 8, quoteAssetPrecision = 8,
                    orderTypes = new[] { "LIMIT", "LIMIT_MAKER", "MARKET" }, icebergAllowed = false, ocoAllowed = false, quoteOrderQtyMarketAllowed = true,
                    isSpotTradingAllowed = true, isMarginTradingAllowed = false, filters, permissions = Array.Empty<string>(), permissionSets = new[] { new[] { "SPOT" } },
                    defaultSelfTradePreventionMode = "EXPIRE_MAKER", allowedSelfTradePreventionModes = new[] { "EXPIRE_MAKER" }
                }
                : (object)new
                {
                    symbol = name, pair = venue == "coinm" ? spec.Base + "USD" : name, contractType = "PERPETUAL", deliveryDate = 4133404800000L, onboardDate = 1569398400000L,
                    status = "TRADING", contractStatus = "TRADING", baseAsset = spec.Base, quoteAsset = venue == "coinm" ? "USD" : spec.Quote,
                    marginAsset = venue == "coinm" ? spec.Base : spec.Quote, contractSize = venue == "coinm" ? 100 : 0, pricePrecision = spec.PriceDecimals,
                    quantityPrecision = qtyDec, baseAssetPrecision = 8, quotePrecision = 8, underlyingType = "COIN", filters,
                    orderTypes = new[] { "LIMIT", "MARKET", "STOP_MARKET", "TAKE_PROFIT_MARKET" }, timeInForce = new[] { "GTC", "IOC", "FOK", "GTX" }
                });
        }
        // rateLimits and exchangeFilters are always empty. Binance lists its request and order
        // rate limits here.
        return Json.Reply(new
        {
            timezone = "UTC", serverTime = PriceModel.Now, rateLimits = Array.Empty<object>(), exchangeFilters = Array.Empty<object>(),
            assets = Array.Empty<object>(), symbols
        });
    }

    private static IResult PlaceOrder(AccountBook book, BinanceRequest r, string venue)
    {
        foreach (var f in new[] { "symbol", "side", "type" })
            if (r[f] is null) return BinanceRequest.Error(400, -1102, $"Mandatory parameter '{f}' was not sent, was empty/null, or malformed.");
        if (!KeyRule.CanTrade(r.ApiKey)) return BinanceRequest.Error(401, -2015, "Invalid API-key, IP, or permissions for action.");
        var spec = SpecOf(r["symbol"]!, venue);
        if (spec is null) return BinanceRequest.Error(400, -1121, "Invalid symbol.");
        var side = r["side"]!;
        if (side is not ("BUY" or "SELL")) return BinanceRequest.Error(400, -1117, "Invalid side.");
        var type = r["type"]!;
        var types = venue == "spot" ? new[] { "MARKET", "LIMIT", "LIMIT_MAKER" } : ["MARKET", "LIMIT", "STOP_MARKET", "TAKE_PROFIT_MARKET"];
        if (!types.Contains(type)) return BinanceRequest.Error(400, -1116, "Invalid orderType.");
        var quoteQty = venue == "spot" && type == "MARKET" ? r.Decimal("quoteOrderQty") : null;
        var closePosition = venue == "usdm" && r["closePosition"] == "true";
        var qty = r.Decimal("quantity");
        if (qty is null && quoteQty is null && !closePosition)
            return BinanceRequest.Error(400, -1102, "Mandatory parameter 'quantity' was not sent, was empty/null, or malformed.");
        if (qty <= 0 || quoteQty <= 0) return BinanceRequest.Error(400, venue == "spot" ? -1013 : -4003, venue == "spot" ? "Filter failure: LOT_SIZE" : "Quantity less than or equal to zero.");
        var price = r.Decimal("price") ?? 0;
        if (type is "LIMIT" or "LIMIT_MAKER" && price <= 0) return BinanceRequest.Error(400, -1102, "Mandatory parameter 'price' was not sent, was empty/null, or malformed.");
        if (type == "LIMIT" && r["timeInForce"] is null) return BinanceRequest.Error(400, -1102, "Mandatory parameter 'timeInForce' was not sent, was empty/null, or malformed.");
        var stop = r.Decimal("stopPrice") ?? 0;
        if (type is "STOP_MARKET" or "TAKE_PROFIT_MARKET" && stop <= 0) return BinanceRequest.Error(400, -1102, "Mandatory parameter 'stopPrice' was not sent, was empty/null, or malformed.");
        if (venue == "usdm" && (r["positionSide"] ?? "BOTH") != "BOTH") return BinanceRequest.Error(400, -4061, "Order's position side does not match user's setting.");

        var o = new BookOrder
        {
            Venue = venue, ApiKey = r.ApiKey, Spec = spec, Symbol = r["symbol"]!, Side = side, Type = type, Quantity = quoteQty ?? qty ?? 0, Price = price,
            StopPrice = stop, TimeInForce = r["timeInForce"] ?? "GTC", QuoteSized = quoteQty is not null, ReduceOnly = r["reduceOnly"] == "true",
            ClosePosition = closePosition, PosSide = "BOTH", ClientId = r["newClientOrderId"] ?? "",
        };
        if (book.Place(o) is { } err) return BinanceRequest.Error(400, int.Parse(err.Code), err.Message);
        lock (book.Gate)
        {
            var resp = r["newOrderRespType"] ?? (venue == "spot" && type is "MARKET" or "LIMIT" ? "FULL" : "ACK");
            if (venue == "usdm")
                return Json.Reply(resp == "RESULT" ? FuturesOrderJson(o) : FuturesOrderJson(o, asAccepted: true));
            if (resp == "ACK") return Json.Reply(new { symbol = o.Symbol, orderId = o.Id, orderListId = -1, clientOrderId = o.ClientId, transactTime = o.Created });
            return Json.Reply(SpotOrderJson(o, resp == "FULL" ? "full" : "result"));
        }
    }

    private static BookOrder? Lookup(AccountBook book, BinanceRequest r, string venue)
    {
        if (r["orderId"] is null && r["origClientOrderId"] is null) return null;
        var o = book.Find(venue, r.ApiKey, long.TryParse(r["orderId"], out var id) ? id : null, r["origClientOrderId"]);
        return o is not null && o.Symbol == r["symbol"] ? o : null;
    }

    private static IResult CancelOne(AccountBook book, BinanceRequest r, string venue)
    {
        var o = Lookup(book, r, venue);
        if (o is null || !book.Cancel(o)) return UnknownOrder(true);
        lock (book.Gate)
            return Json.Reply(venue == "usdm" ? FuturesOrderJson(o) : SpotOrderJson(o, "cancel", r["newClientOrderId"]));
    }

    private static IResult CancelAll(AccountBook book, BinanceRequest r, string venue)
    {
        var canceled = OpenOf(book, r, venue).Where(book.Cancel).ToList();
        if (canceled.Count == 0) return UnknownOrder(true);
        lock (book.Gate) return Json.Reply(canceled.Select(o => SpotOrderJson(o, "cancel")).ToArray());
    }

    /// <summary>The trades of one order (orders fill whole, so a filled order has exactly one).</summary>
    private static object[] TradesOf(AccountBook book, BinanceRequest r, string venue)
    {
        // Without an orderId or origClientOrderId this returns no trades. Binance returns the
        // symbol's recent trades in that case.
        if (Lookup(book, r, venue) is not { ExecutedBase: > 0 } o) return [];
        return [new
        {
            symbol = o.Symbol, id = o.TradeId, orderId = o.Id, side = o.Side, price = Json.D8(o.AvgPrice), qty = Json.D8(o.ExecutedBase),
            quoteQty = Json.D8(o.ExecutedQuote), commission = Json.D8(o.Fee), commissionAsset = o.FeeAsset, realizedPnl = Json.D8(o.RealizedPnl),
            time = o.Updated, isBuyer = o.Side == "BUY", buyer = o.Side == "BUY", isMaker = o.Type != "MARKET", maker = o.Type != "MARKET"
        }];
    }

    private static List<BookOrder> OpenOf(AccountBook book, BinanceRequest r, string venue) =>
        book.Open(venue, r.ApiKey).Where(o => r["symbol"] is null || o.Symbol == r["symbol"]).OrderBy(o => o.Id).ToList();

    private static IResult UnknownOrder(bool cancel) =>
        cancel ? BinanceRequest.Error(400, -2011, "Unknown order sent.") : BinanceRequest.Error(400, -2013, "Order does not exist.");

    /// <summary>Spot order as GET /api/v3/order shows it (shape null); "result"/"full" give the POST reply, "cancel" the DELETE one.</summary>
    public static Dictionary<string, object?> SpotOrderJson(BookOrder o, string? shape, string? cancelId = null)
    {
        var d = new Dictionary<string, object?> { ["symbol"] = o.Symbol };
        if (shape == "cancel") d["origClientOrderId"] = o.ClientId;
        d["orderId"] = o.Id;
        d["orderListId"] = -1;
        d["clientOrderId"] = shape == "cancel" ? cancelId ?? "cancel" + o.Id : o.ClientId;
        if (shape is not null) d["transactTime"] = o.Updated;
        d["price"] = Json.D8(o.Price);
        d["origQty"] = Json.D8(o.QuoteSized ? o.ExecutedBase : o.Quantity);
        d["executedQty"] = Json.D8(o.ExecutedBase);
        d["origQuoteOrderQty"] = Json.D8(o.QuoteSized ? o.Quantity : 0);
        d["cummulativeQuoteQty"] = Json.D8(o.ExecutedQuote);
        d["status"] = o.Status;
        d["timeInForce"] = o.TimeInForce;
        d["type"] = o.Type;
        d["side"] = o.Side;
        if (shape is null) { d["stopPrice"] = Json.D8(0); d["icebergQty"] = Json.D8(0); d["time"] = o.Created; d["updateTime"] = o.Updated; d["isWorking"] = true; }
        d["workingTime"] = o.Created;
        d["selfTradePreventionMode"] = "EXPIRE_MAKER";
        if (shape == "full")
            d["fills"] = o.Status == "FILLED"
                ? new[] { new { price = Json.D8(o.AvgPrice), qty = Json.D8(o.ExecutedBase), commission = Json.D8(o.Fee), commissionAsset = o.FeeAsset, tradeId = o.TradeId } }
                : [];
        return d;
    }

    /// <summary>USD-M order; <paramref name="asAccepted"/> gives the ACK view (status NEW, nothing filled yet).</summary>
    public static object FuturesOrderJson(BookOrder o) => FuturesOrderJson(o, false);

    private static object FuturesOrderJson(BookOrder o, bool asAccepted)
    {
        var filled = asAccepted ? 0 : o.ExecutedBase;
        return new
        {
            orderId = o.Id, symbol = o.Symbol, status = asAccepted ? "NEW" : o.Status, clientOrderId = o.ClientId, price = Json.D(o.Price),
            avgPrice = asAccepted ? "0.00" : Json.D(o.AvgPrice), origQty = Json.D(o.ClosePosition ? o.ExecutedBase : o.Quantity), executedQty = Json.D(filled),
            cumQty = Json.D(filled), cumQuote = Json.D(asAccepted ? 0 : o.ExecutedQuote), timeInForce = o.TimeInForce, type = o.Type, reduceOnly = o.ReduceOnly,
            closePosition = o.ClosePosition, side = o.Side, positionSide = "BOTH", stopPrice = Json.D(o.StopPrice), workingType = "CONTRACT_PRICE",
            priceProtect = false, origType = o.Type, priceMatch = "NONE", selfTradePreventionMode = "EXPIRE_MAKER", goodTillDate = 0,
            time = o.Created, updateTime = asAccepted ? o.Created : o.Updated
        };
    }

    public static object SpotAccount(AccountBook book, string key)
    {
        lock (book.Gate)
        {
            var acc = book.Get("spot", key);
            return new
            {
                makerCommission = 10, takerCommission = 10, buyerCommission = 0, sellerCommission = 0,
                commissionRates = new { maker = "0.00100000", taker = "0.00100000", buyer = "0.00000000", seller = "0.00000000" },
                canTrade = KeyRule.CanTrade(key), canWithdraw = false, canDeposit = true, brokered = false, requireSelfTradePrevention = false, preventSor = false,
                updateTime = acc.Updated, accountType = "SPOT",
                balances = acc.Balances.Select(b => new { asset = b.Key, free = Json.D8(b.Value.Free), locked = Json.D8(b.Value.Locked) }).ToArray(),
                permissions = new[] { "SPOT" }, uid = (long)(PriceModel.Seed(key) % 1_000_000_000UL)
            };
        }
    }

    public static object FuturesAccount(AccountBook book, string key)
    {
        lock (book.Gate)
        {
            var acc = book.Get("usdm", key);
            var positions = FuturesPositions(book, key, null, false);
            var wallet = acc.Bal("USDT").Free;
            var upl = Upl(acc);
            var im = Margin(acc);
            var avail = book.Available(acc, "usdm");
            // Maintenance margin is always a tenth of initial margin, and open-order initial
            // margin is always "0". Binance takes maintenance margin from per-symbol brackets and
            // counts margin held by open orders.
            return new
            {
                feeTier = 0, feeBurn = false, canTrade = KeyRule.CanTrade(key), canDeposit = true, canWithdraw = false, updateTime = 0, multiAssetsMargin = false, tradeGroupId = -1,
                totalInitialMargin = Json.D(im), totalMaintMargin = Json.D(im / 10), totalWalletBalance = Json.D(wallet), totalUnrealizedProfit = Json.D(upl),
                totalMarginBalance = Json.D(wallet + upl), totalPositionInitialMargin = Json.D(im), totalOpenOrderInitialMargin = "0", totalCrossWalletBalance = Json.D(wallet),
                totalCrossUnPnl = Json.D(upl), availableBalance = Json.D(avail), maxWithdrawAmount = Json.D(Math.Max(0, avail)),
                assets = new[]
                {
                    new
                    {
                        asset = "USDT", walletBalance = Json.D(wallet), unrealizedProfit = Json.D(upl), marginBalance = Json.D(wallet + upl), maintMargin = Json.D(im / 10),
                        initialMargin = Json.D(im), positionInitialMargin = Json.D(im), openOrderInitialMargin = "0", crossWalletBalance = Json.D(wallet), crossUnPnl = Json.D(upl),
                        availableBalance = Json.D(avail), maxWithdrawAmount = Json.D(Math.Max(0, avail)), marginAvailable = true, updateTime = acc.Updated
                    }
                },
                positions
            };
        }
    }

    private static object[] FuturesBalance(AccountBook book, string key)
    {
        lock (book.Gate)
        {
            var acc = book.Get("usdm", key);
            var wallet = acc.Bal("USDT").Free;
            var avail = book.Available(acc, "usdm");
            return [new
            {
                accountAlias = "SgsR", asset = "USDT", balance = Json.D(wallet), crossWalletBalance = Json.D(wallet), crossUnPnl = Json.D(Upl(acc)),
                availableBalance = Json.D(avail), maxWithdrawAmount = Json.D(Math.Max(0, avail)), marginAvailable = true, updateTime = acc.Updated
            }];
        }
    }

    /// <summary>positionRisk rows (<paramref name="risk"/>) or the account's positions list; non-zero positions, or the asked symbol.</summary>
    public static object[] FuturesPositions(AccountBook book, string key, string? symbol, bool risk)
    {
        lock (book.Gate)
        {
            var acc = book.Get("usdm", key);
            var names = acc.Positions.Where(p => p.Value.Amount != 0).Select(p => p.Key).ToList();
            if (symbol is not null) names = [symbol];
            return names.Select(sym =>
            {
                var p = acc.Pos(sym);
                var mark = SpecOf(sym, "usdm") is { } s ? PriceModel.Last(s) : 0;
                var lev = acc.LeverageOf(sym);
                var upl = (mark - p.Entry) * p.Amount;
                var im = Math.Abs(p.Amount) * mark / lev;
                return risk
                    ? (object)new
                    {
                        // liquidationPrice is always "0" and breakEvenPrice equals the entry
                        // price. Binance computes a liquidation price, and its break-even price
                        // includes fees.
                        symbol = sym, positionAmt = Json.D(p.Amount), entryPrice = Json.D(p.Entry), breakEvenPrice = Json.D(p.Entry), markPrice = Json.D(mark),
                        unRealizedProfit = Json.D(upl), liquidationPrice = "0", leverage = lev.ToString(), maxNotionalValue = "1000000", marginType = "cross",
                        isolatedMargin = "0", isAutoAddMargin = "false", positionSide = "BOTH", notional = Json.D(p.Amount * mark), isolatedWallet = "0", updateTime = p.Updated
                    }
                    : new
                    {
                        symbol = sym, initialMargin = Json.D(im), maintMargin = Json.D(im / 10), unrealizedProfit = Json.D(upl), positionInitialMargin = Json.D(im),
                        openOrderInitialMargin = "0", leverage = lev.ToString(), isolated = false, entryPrice = Json.D(p.Entry), breakEvenPrice = Json.D(p.Entry),
                        maxNotional = "1000000", positionSide = "BOTH", positionAmt = Json.D(p.Amount), notional = Json.D(p.Amount * mark), isolatedWallet = "0",
                        updateTime = p.Updated, bidNotional = "0", askNotional = "0"
                    };
            }).ToArray();
        }
    }

    /// <summary>Spec of a Binance symbol on a venue: COIN-M names end in _PERP, the others must not.</summary>
    public static SymbolSpec? SpecOf(string symbol, string venue)
    {
        var spec = symbol.Contains('-') || (venue == "coinm") != symbol.EndsWith("_PERP", StringComparison.Ordinal) ? null : SymbolSpec.Find(symbol);
        if (spec is not null) Seen[(venue, symbol)] = 0;
        return spec;
    }

    /// <summary>Symbols asked for so far, listed by exchangeInfo beside the fixed list so precision lookups find them.</summary>
    private static readonly ConcurrentDictionary<(string Venue, string Symbol), byte> Seen = new();

    private static decimal Upl(Account acc) => acc.Positions.Where(p => p.Value.Amount != 0)
        .Sum(p => SpecOf(p.Key, "usdm") is { } s ? (PriceModel.Last(s) - p.Value.Entry) * p.Value.Amount : 0);

    private static decimal Margin(Account acc) => acc.Positions.Where(p => p.Value.Amount != 0)
        .Sum(p => SpecOf(p.Key, "usdm") is { } s ? Math.Abs(p.Value.Amount) * PriceModel.Last(s) / acc.LeverageOf(p.Key) : 0);
}
