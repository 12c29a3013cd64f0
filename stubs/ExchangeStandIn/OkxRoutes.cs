// Stand-in for the OKX v5 REST API (www.okx.com/api/v5): public time/instruments, market candles and
// tickers, signed account balance/positions/config and trade order/cancel/close-position routes.
using System.Globalization;
using System.Text.Json;

namespace ExchangeStandIn;

/// <summary>
/// OKX REST routes. Bodies are {"code":"0","msg":"","data":[...]}, numbers as strings. Signed routes need
/// OK-ACCESS-KEY, OK-ACCESS-SIGN = base64 HMAC-SHA256(secret, timestamp + METHOD + path?query + body),
/// OK-ACCESS-TIMESTAMP (ISO, within 30 s) and OK-ACCESS-PASSPHRASE (see <see cref="KeyRule"/>).
/// </summary>
internal static class OkxRoutes
{
    public static void Map(WebApplication app, AccountBook book)
    {
        app.MapGet("/api/v5/public/time", () => Ok(new[] { new { ts = PriceModel.Now.ToString() } }));
        app.MapGet("/api/v5/public/instruments", (HttpContext c) => Instruments(c));
        app.MapGet("/api/v5/market/candles", (HttpContext c) => Candles(c, 300));
        app.MapGet("/api/v5/market/history-candles", (HttpContext c) => Candles(c, 100));
        app.MapGet("/api/v5/market/ticker", (HttpContext c) =>
            Spec(c.Request.Query["instId"]) is { } s ? Ok(new[] { Ticker(s, c.Request.Query["instId"]!) }) : NoInstrument());

        Signed(app, "GET", "/api/v5/account/config", (key, _, _) => Ok(new[] { Config(book, key) }));
        Signed(app, "GET", "/api/v5/account/balance", (key, c, _) =>
        {
            var ccy = c.Request.Query["ccy"].ToString();
            return Ok(new[] { Balance(book, key, ccy.Length == 0 ? null : ccy.Split(',')) });
        });
        Signed(app, "GET", "/api/v5/account/positions", (key, c, _) =>
            Ok(Positions(book, key, c.Request.Query["instId"].ToString())));
        Signed(app, "POST", "/api/v5/account/set-leverage", (key, _, body) =>
        {
            var instId = Str(body, "instId");
            // Any lever from 1 to 125 is accepted for any instrument, and mgnMode and posSide are
            // only echoed back. On OKX, the allowed maximum depends on the instrument.
            if (!int.TryParse(Str(body, "lever"), out var lever) || lever < 1 || lever > 125) return Fail("51000", "Parameter lever error");
            lock (book.Gate) book.Get("okx", key).Leverage[instId] = lever;
            return Ok(new[] { new { lever = lever.ToString(), mgnMode = Str(body, "mgnMode"), instId, posSide = Str(body, "posSide") } });
        });
        Signed(app, "POST", "/api/v5/account/set-position-mode", (key, _, body) =>
        {
            var mode = Str(body, "posMode");
            if (mode is not ("net_mode" or "long_short_mode")) return Fail("51000", "Parameter posMode error");
            lock (book.Gate)
            {
                var acc = book.Get("okx", key);
                if (acc.Positions.Values.Any(p => p.Amount != 0) || book.Open("okx", key).Count > 0)
                    return Fail("59000", "Settings failed. Close any open positions or pending orders before changing the position mode.");
                acc.PositionMode = mode;
            }
            return Ok(new[] { new { posMode = mode } });
        });

        Signed(app, "GET", "/api/v5/trade/orders-pending", (key, c, _) =>
        {
            // A read-only key is refused here. OKX lets a key with read permission list pending
            // orders.
            if (!KeyRule.CanTrade(key)) return Fail("50120", "API key doesn't have permission to trade.");
            var q = c.Request.Query;
            var orders = book.Open("okx", key)
                .Where(o => q["instId"].Count == 0 || o.Symbol == q["instId"])
                .Where(o => q["instType"].Count == 0 || (o.IsSwap ? "SWAP" : "SPOT") == q["instType"])
                .OrderByDescending(o => o.Id)
                .Take(int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 100) : 100);
            lock (book.Gate) return Ok(orders.Select(OrderJson).ToArray());
        });
        Signed(app, "GET", "/api/v5/trade/order", (key, c, _) =>
        {
            var q = c.Request.Query;
            var o = book.Find("okx", key, long.TryParse(q["ordId"], out var id) ? id : null, q["clOrdId"]);
            if (o is null || o.Symbol != q["instId"]) return Json.Reply(new { code = "51603", msg = "Order does not exist", data = Array.Empty<object>() });
            lock (book.Gate) return Ok(new[] { OrderJson(o) });
        });
        Signed(app, "POST", "/api/v5/trade/order", (key, _, body) => PlaceOrder(book, key, body));
        Signed(app, "POST", "/api/v5/trade/cancel-order", (key, _, body) =>
        {
            var o = book.Find("okx", key, long.TryParse(Str(body, "ordId"), out var id) ? id : null, Str(body, "clOrdId"));
            var ok = o is not null && o.Symbol == Str(body, "instId") && book.Cancel(o);
            var item = new { ordId = o?.Id.ToString() ?? Str(body, "ordId"), clOrdId = o?.ClientId ?? Str(body, "clOrdId"), ts = PriceModel.Now.ToString(),
                sCode = ok ? "0" : "51400", sMsg = ok ? "" : "Order cancellation failed as the order has been filled, canceled or does not exist." };
            return Json.Reply(new { code = ok ? "0" : "1", msg = ok ? "" : "All operations failed", data = new[] { item } });
        });
        Signed(app, "POST", "/api/v5/trade/close-position", (key, _, body) =>
        {
            if (!KeyRule.CanTrade(key)) return Fail("50120", "API key doesn't have permission to trade.");
            var instId = Str(body, "instId");
            var spec = Spec(instId);
            if (spec is null || !instId.EndsWith("-SWAP")) return NoInstrument();
            var posSide = Str(body, "posSide") is { Length: > 0 } ps ? ps : "net";
            if (Str(body, "autoCxl") == "true")
                foreach (var open in book.Open("okx", key).Where(o => o.Symbol == instId)) book.Cancel(open);
            var closed = book.ClosePosition(key, spec, instId, posSide, Str(body, "mgnMode"));
            if (closed is null) return Fail("51023", "Position does not exist.");
            return Ok(new[] { new { instId, posSide, clOrdId = "", tag = "" } });
        });
    }

    /// <summary>Maps a signed route: checks the OKX headers and signature before the handler runs.</summary>
    private static void Signed(WebApplication app, string method, string path, Func<string, HttpContext, JsonElement, IResult> handler)
        => app.MapMethods(path, [method], async (HttpContext c) =>
        {
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            var h = c.Request.Headers;
            string key = h["OK-ACCESS-KEY"].ToString(), sign = h["OK-ACCESS-SIGN"].ToString(),
                ts = h["OK-ACCESS-TIMESTAMP"].ToString(), pass = h["OK-ACCESS-PASSPHRASE"].ToString();
            if (key.Length == 0) return Auth("50103", "Request header OK-ACCESS-KEY can not be empty.");
            if (pass.Length == 0) return Auth("50104", "Request header OK-ACCESS-PASSPHRASE can not be empty.");
            if (sign.Length == 0) return Auth("50106", "Request header OK-ACCESS-SIGN can not be empty.");
            if (ts.Length == 0) return Auth("50107", "Request header OK-ACCESS-TIMESTAMP can not be empty.");
            if (!DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when))
                return Auth("50112", "Invalid OK-ACCESS-TIMESTAMP");
            if (Math.Abs((DateTimeOffset.UtcNow - when).TotalSeconds) > 30) return Auth("50102", "Timestamp request expired");
            if (pass != KeyRule.PassphraseFor(key)) return Auth("50105", "Request header OK-ACCESS-PASSPHRASE incorrect.");
            var expected = KeyRule.Base64(key, ts + c.Request.Method.ToUpperInvariant() + c.Request.Path + c.Request.QueryString + body);
            if (!KeyRule.Same(expected, sign)) return Auth("50113", "Invalid Sign");
            JsonElement json = default;
            if (body.Length > 0)
            {
                try { json = JsonDocument.Parse(body).RootElement; }
                catch (JsonException) { return Json.Reply(new { code = "50002", msg = "Json data format error", data = Array.Empty<object>() }, 400); }
            }
            return handler(key, c, json);
        });

    private static IResult PlaceOrder(AccountBook book, string key, JsonElement body)
    {
        foreach (var f in new[] { "instId", "tdMode", "side", "ordType", "sz" })
            if (Str(body, f).Length == 0) return Json.Reply(new { code = "50014", msg = $"Parameter {f} can not be empty.", data = Array.Empty<object>() }, 400);
        if (!KeyRule.CanTrade(key)) return Fail("50120", "API key doesn't have permission to trade.");
        string instId = Str(body, "instId"), tdMode = Str(body, "tdMode"), side = Str(body, "side"), ordType = Str(body, "ordType"), clOrdId = Str(body, "clOrdId");
        var spec = Spec(instId);
        var swap = instId.EndsWith("-SWAP", StringComparison.Ordinal);
        IResult Reject(string code, string msg) => Json.Reply(new
        {
            code = "1", msg = "All operations failed",
            data = new[] { new { ordId = "", clOrdId, tag = "", ts = PriceModel.Now.ToString(), sCode = code, sMsg = msg } }
        });
        if (spec is null) return Reject("51001", "Instrument ID does not exist.");
        if (side is not ("buy" or "sell")) return Reject("51000", "Parameter side error");
        if (ordType == "optimal_limit_ioc") ordType = "market";
        if (ordType is not ("market" or "limit" or "post_only" or "fok" or "ioc")) return Reject("51000", "Parameter ordType error");
        if (swap ? tdMode is not ("cross" or "isolated") : tdMode != "cash") return Reject("51000", "Parameter tdMode error");
        if (!decimal.TryParse(Str(body, "sz"), CultureInfo.InvariantCulture, out var sz) || sz <= 0) return Reject("51000", "Parameter sz error");
        var px = 0m;
        if (ordType != "market" && (!decimal.TryParse(Str(body, "px"), CultureInfo.InvariantCulture, out px) || px <= 0)) return Reject("51000", "Parameter px error");
        var posSide = Str(body, "posSide");
        string mode;
        lock (book.Gate) mode = book.Get("okx", key).PositionMode;
        if (swap)
        {
            if (mode == "net_mode" ? posSide is not ("" or "net") : posSide is not ("long" or "short")) return Reject("51000", "Parameter posSide error");
            var lot = LotSize(spec);
            if (sz % lot != 0) return Reject("51121", $"Order quantity must be a multiple of the lot size. Lot size: {Json.D(lot)}");
        }
        var o = new BookOrder
        {
            Venue = "okx", ApiKey = key, Spec = spec, Symbol = instId, Side = side.ToUpperInvariant(), Type = ordType, Quantity = sz, Price = px,
            IsSwap = swap, PosSide = swap ? (posSide.Length == 0 ? "net" : posSide) : "", TdMode = tdMode, ClientId = clOrdId,
            ReduceOnly = Str(body, "reduceOnly") == "true",
            QuoteSized = !swap && ordType == "market" && (side == "buy" ? Str(body, "tgtCcy") != "base_ccy" : Str(body, "tgtCcy") == "quote_ccy"),
        };
        if (book.Place(o) is { } err) return Reject(err.Code, err.Message);
        return Ok(new[] { new { ordId = o.Id.ToString(), clOrdId = o.ClientId, tag = "", ts = o.Created.ToString(), sCode = "0", sMsg = "Order placed" } });
    }

    private static IResult Instruments(HttpContext c)
    {
        var type = c.Request.Query["instType"].ToString();
        // Only SPOT and SWAP are served. OKX also lists MARGIN, FUTURES and OPTION instruments,
        // which this stub rejects as a parameter error.
        if (type is not ("SPOT" or "SWAP")) return Json.Reply(new { code = "51000", msg = "Parameter instType error", data = Array.Empty<object>() }, 400);
        var instId = c.Request.Query["instId"].ToString();
        var ids = instId.Length > 0 ? [instId] : SymbolSpec.Listed.Select(SymbolSpec.Find).Where(s => s!.Quote is "USDT" or "USDC").Select(s => type == "SWAP" ? s!.OkxSwap : s!.OkxSpot).ToArray();
        var list = new List<object>();
        foreach (var id in ids)
        {
            var spec = Spec(id);
            if (spec is null || id.EndsWith("-SWAP", StringComparison.Ordinal) != (type == "SWAP")) return NoInstrument();
            // listTime, lever, maxMktSz and maxLmtSz are fixed strings shared by every instrument
            // of a type, while OKX reports them per instrument.
            list.Add(type == "SWAP"
                ? new Dictionary<string, string>
                {
                    ["instType"] = "SWAP", ["instId"] = id, ["uly"] = spec.OkxSpot, ["instFamily"] = spec.OkxSpot, ["baseCcy"] = "", ["quoteCcy"] = "",
                    ["settleCcy"] = spec.Quote, ["ctVal"] = Json.D(spec.ContractValue), ["ctMult"] = "1", ["ctValCcy"] = spec.Base, ["ctType"] = "linear",
                    ["listTime"] = "1573557408000", ["expTime"] = "", ["lever"] = "100", ["tickSz"] = Json.D(spec.Tick),
                    ["lotSz"] = Json.D(LotSize(spec)), ["minSz"] = Json.D(LotSize(spec)), ["state"] = "live", ["maxMktSz"] = "10000", ["maxLmtSz"] = "100000",
                }
                : new Dictionary<string, string>
                {
                    ["instType"] = "SPOT", ["instId"] = id, ["uly"] = "", ["instFamily"] = "", ["baseCcy"] = spec.Base, ["quoteCcy"] = spec.Quote,
                    ["settleCcy"] = "", ["ctVal"] = "", ["ctMult"] = "", ["ctValCcy"] = "", ["ctType"] = "", ["listTime"] = "1548133413000", ["expTime"] = "",
                    ["lever"] = "10", ["tickSz"] = Json.D(spec.Tick), ["lotSz"] = Json.D(spec.Step), ["minSz"] = Json.D(spec.Step), ["state"] = "live",
                    ["maxMktSz"] = "1000000", ["maxLmtSz"] = "9999999999",
                });
        }
        return Ok(list.ToArray());
    }

    /// <summary>Candles newest first; after = older than, before = newer than (ms), as OKX pages them.</summary>
    private static IResult Candles(HttpContext c, int maxLimit)
    {
        var q = c.Request.Query;
        var instId = q["instId"].ToString();
        if (instId.Length == 0) return Json.Reply(new { code = "50014", msg = "Parameter instId can not be empty.", data = Array.Empty<object>() }, 400);
        var spec = Spec(instId);
        if (spec is null) return NoInstrument();
        var iv = KlineInterval.ParseOkx(q["bar"].Count == 0 ? "1m" : q["bar"].ToString());
        if (iv is null) return Json.Reply(new { code = "51000", msg = "Parameter bar error", data = Array.Empty<object>() }, 400);
        var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, maxLimit) : 100;
        var now = PriceModel.Now;
        long? after = long.TryParse(q["after"], out var a) ? a : null, before = long.TryParse(q["before"], out var b) ? b : null;
        var rows = new List<string[]>();
        for (var open = iv.Floor(Math.Min((after ?? now + 1) - 1, now)); rows.Count < limit && (before is null || open > before) && open >= PriceModel.Listing; open = iv.Prev(open))
            rows.Add(Row(spec, instId.EndsWith("-SWAP"), PriceModel.Candle(spec, iv, open, now)));
        return Ok(rows.ToArray());
    }

    /// <summary>[ts, o, h, l, c, vol, volCcy, volCcyQuote, confirm]; swaps count vol in contracts.</summary>
    public static string[] Row(SymbolSpec s, bool swap, KlineCandle k)
    {
        var vol = swap ? k.Volume / (double)s.ContractValue : k.Volume;
        var volCcy = swap ? k.Volume : k.QuoteVolume;
        return [k.OpenTime.ToString(), s.Px(k.Open), s.Px(k.High), s.Px(k.Low), s.Px(k.Close),
            Math.Round(vol, 8).ToString("0.########", CultureInfo.InvariantCulture), Math.Round(volCcy, 8).ToString("0.########", CultureInfo.InvariantCulture),
            Math.Round(k.QuoteVolume, 8).ToString("0.########", CultureInfo.InvariantCulture), k.IsClosed ? "1" : "0"];
    }

    public static object Ticker(SymbolSpec s, string instId)
    {
        var now = PriceModel.Now;
        // The quote is the last price plus and minus one tick, with size 1 and a fixed lastSz,
        // rather than an order book as on OKX.
        var day = PriceModel.Candle(s, new KlineInterval("24h", 86_400_000, 0, 0), now - now % 60_000 - 86_340_000, now);
        var last = PriceModel.Last(s);
        return new
        {
            instType = instId.EndsWith("-SWAP") ? "SWAP" : "SPOT", instId, last = Json.D(last), lastSz = "0.01",
            askPx = Json.D(last + s.Tick), askSz = "1", bidPx = Json.D(last - s.Tick), bidSz = "1",
            open24h = s.Px(day.Open), high24h = s.Px(day.High), low24h = s.Px(day.Low),
            volCcy24h = Json.D((decimal)Math.Round(day.QuoteVolume, 4)), vol24h = Json.D((decimal)Math.Round(day.Volume, 4)),
            sodUtc0 = s.Px(PriceModel.Price(s, now - now % 86_400_000)), sodUtc8 = s.Px(PriceModel.Price(s, now - (now + 28_800_000) % 86_400_000)),
            ts = now.ToString()
        };
    }

    public static object OrderJson(BookOrder o)
    {
        var filled = o.Status == "FILLED";
        var accFill = o.IsSwap ? o.ExecutedBase / o.Spec.ContractValue : o.ExecutedBase;
        // lever is always "20" for swaps, whatever set-leverage stored, while OKX returns the
        // order's own leverage. fillSz and fillPx repeat the accumulated size and average price
        // instead of giving the last fill.
        return new Dictionary<string, string>
        {
            ["instType"] = o.IsSwap ? "SWAP" : "SPOT", ["instId"] = o.Symbol, ["ccy"] = "", ["ordId"] = o.Id.ToString(), ["clOrdId"] = o.ClientId, ["tag"] = "",
            ["px"] = o.Price > 0 ? Json.D(o.Price) : "", ["sz"] = Json.D(o.Quantity), ["ordType"] = o.Type, ["side"] = o.Side.ToLowerInvariant(),
            ["posSide"] = o.PosSide, ["tdMode"] = o.TdMode, ["tgtCcy"] = o.IsSwap ? "" : o.QuoteSized ? "quote_ccy" : "base_ccy",
            ["accFillSz"] = Json.D(accFill), ["fillPx"] = filled ? Json.D(o.AvgPrice) : "", ["fillSz"] = filled ? Json.D(accFill) : "0",
            ["fillTime"] = filled ? o.Updated.ToString() : "", ["tradeId"] = filled ? o.TradeId.ToString() : "", ["avgPx"] = filled ? Json.D(o.AvgPrice) : "",
            ["state"] = o.Status switch { "NEW" => "live", "PARTIALLY_FILLED" => "partially_filled", "FILLED" => "filled", _ => "canceled" },
            ["lever"] = o.IsSwap ? "20" : "", ["fee"] = Json.D(-o.Fee), ["fillFee"] = Json.D(-o.Fee), ["feeCcy"] = o.FeeAsset, ["fillFeeCcy"] = o.FeeAsset,
            ["rebate"] = "0", ["rebateCcy"] = o.FeeAsset, ["pnl"] = Json.D(o.RealizedPnl), ["reduceOnly"] = o.ReduceOnly ? "true" : "false",
            ["category"] = "normal", ["source"] = "", ["cancelSource"] = "", ["execType"] = filled ? "T" : "",
            ["uTime"] = o.Updated.ToString(), ["cTime"] = o.Created.ToString(),
        };
    }

    public static object Config(AccountBook book, string key)
    {
        // acctLv, level, kycLv and the other fields besides uid, posMode and perm are fixed for
        // every key, while OKX reports each account's own settings.
        lock (book.Gate)
            return new
            {
                uid = Uid(key), acctLv = "2", posMode = book.Get("okx", key).PositionMode,
                autoLoan = false, greeksType = "PA", level = "Lv1", levelTmp = "", ctIsoMode = "automatic", mgnIsoMode = "automatic",
                roleType = "0", label = "stand-in", ip = "", perm = KeyRule.CanTrade(key) ? "read_only,trade" : "read_only", kycLv = "2", type = "0"
            };
    }

    /// <summary>The account's user id, stable per API key.</summary>
    public static string Uid(string key) => "7" + (PriceModel.Seed(key) % 1_000_000_000_000UL).ToString("D12");

    public static object Balance(AccountBook book, string key, string[]? ccys)
    {
        lock (book.Gate)
        {
            var acc = book.Get("okx", key);
            var upl = Upl(acc);
            var imr = acc.Positions.Where(p => p.Value.Amount != 0).Sum(p => Math.Abs(p.Value.Amount) * Mark(p.Key) / acc.LeverageOf(p.Key.Split('|')[0]));
            var details = acc.Balances.Where(b => ccys is null || ccys.Contains(b.Key)).Select(b =>
            {
                var cash = b.Value.Free + b.Value.Locked;
                var isUsdt = b.Key == "USDT";
                var eq = cash + (isUsdt ? upl : 0);
                return new Dictionary<string, string>
                {
                    ["ccy"] = b.Key, ["eq"] = Json.D(eq), ["cashBal"] = Json.D(cash), ["uTime"] = acc.Updated.ToString(), ["isoEq"] = "0",
                    ["availEq"] = Json.D(isUsdt ? book.Available(acc, "okx") : b.Value.Free), ["availBal"] = Json.D(isUsdt ? book.Available(acc, "okx") : b.Value.Free),
                    ["frozenBal"] = Json.D(b.Value.Locked + (isUsdt ? imr : 0)), ["ordFrozen"] = Json.D(b.Value.Locked), ["liab"] = "0",
                    ["upl"] = Json.D(isUsdt ? upl : 0), ["eqUsd"] = Json.D(eq * UsdOf(b.Key)), ["disEq"] = Json.D(eq * UsdOf(b.Key)),
                    ["interest"] = "0", ["maxLoan"] = "", ["mgnRatio"] = "", ["notionalLever"] = "", ["crossLiab"] = "0", ["isoLiab"] = "0",
                };
            }).ToArray();
            var total = acc.Balances.Sum(b => (b.Value.Free + b.Value.Locked) * UsdOf(b.Key)) + upl;
            // mmr is a flat tenth of imr, and notionalUsd is imr times 20. OKX derives both from
            // each position's own tier, leverage and notional.
            return new
            {
                uTime = acc.Updated.ToString(), totalEq = Json.D(total), isoEq = "0", adjEq = Json.D(total), ordFroz = "0", imr = Json.D(imr), mmr = Json.D(imr / 10),
                mgnRatio = "", notionalUsd = Json.D(imr * 20), upl = Json.D(upl), borrowFroz = "", details
            };
        }
    }

    public static object[] Positions(AccountBook book, string key, string instId)
    {
        lock (book.Gate)
        {
            var acc = book.Get("okx", key);
            return acc.Positions.Where(p => p.Value.Amount != 0 && (instId.Length == 0 || p.Key.StartsWith(instId + "|"))).Select(p =>
            {
                var parts = p.Key.Split('|');
                var spec = Spec(parts[0])!;
                var mark = PriceModel.Last(spec);
                var contracts = p.Value.Amount / spec.ContractValue * (parts[1] == "short" ? -1 : 1);
                var lever = acc.LeverageOf(parts[0]);
                var upl = (mark - p.Value.Entry) * p.Value.Amount;
                // mgnMode is always "cross", and liqPx and margin are empty, even for positions
                // opened with isolated orders. OKX reports the position's own mode and liquidation
                // price.
                return (object)new Dictionary<string, string>
                {
                    ["instType"] = "SWAP", ["instId"] = parts[0], ["mgnMode"] = "cross", ["posId"] = (PriceModel.Seed(p.Key) % 1_000_000_000UL).ToString(),
                    ["posSide"] = parts[1], ["pos"] = Json.D(contracts), ["availPos"] = Json.D(Math.Abs(contracts)), ["avgPx"] = Json.D(p.Value.Entry),
                    ["upl"] = Json.D(upl), ["uplRatio"] = Json.D(p.Value.Entry == 0 ? 0 : upl / (Math.Abs(p.Value.Amount) * p.Value.Entry / lever)),
                    ["lever"] = lever.ToString(), ["liqPx"] = "", ["markPx"] = Json.D(mark), ["last"] = Json.D(mark),
                    ["imr"] = Json.D(Math.Abs(p.Value.Amount) * mark / lever), ["margin"] = "", ["mmr"] = Json.D(Math.Abs(p.Value.Amount) * mark / lever / 10),
                    ["notionalUsd"] = Json.D(Math.Abs(p.Value.Amount) * mark), ["ccy"] = spec.Quote, ["adl"] = "1", ["realizedPnl"] = "0",
                    ["cTime"] = p.Value.Updated.ToString(), ["uTime"] = p.Value.Updated.ToString(),
                };
            }).ToArray();
        }
    }

    /// <summary>Spec of an OKX instId (BTC-USDT or BTC-USDT-SWAP); Binance-style names such as BTCUSDT do not exist on OKX.</summary>
    public static SymbolSpec? Spec(string? instId) => instId is not null && instId.Contains('-') ? SymbolSpec.Find(instId) : null;

    private static decimal LotSize(SymbolSpec s) => s.Base is "BTC" or "ETH" ? 0.01m : 1m;

    private static decimal Mark(string posKey) => Spec(posKey.Split('|')[0]) is { } s ? PriceModel.Last(s) : 0;

    private static decimal Upl(Account acc) => acc.Positions.Where(p => p.Value.Amount != 0).Sum(p => (Mark(p.Key) - p.Value.Entry) * p.Value.Amount);

    private static decimal UsdOf(string ccy) => ccy is "USDT" or "USDC" or "USD" ? 1 : SymbolSpec.Find(ccy + "USDT") is { } s ? PriceModel.Last(s) : 0;

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number ? v.ToString().ToLowerInvariant() : ""
            : "";

    private static IResult Ok(object data) => Json.Reply(new { code = "0", msg = "", data });

    private static IResult Fail(string code, string msg) => Json.Reply(new { code, msg, data = Array.Empty<object>() });

    private static IResult Auth(string code, string msg) => Json.Reply(new { code, msg, data = Array.Empty<object>() }, 401);

    private static IResult NoInstrument() => Json.Reply(new { code = "51001", msg = "Instrument ID does not exist.", data = Array.Empty<object>() });
}
