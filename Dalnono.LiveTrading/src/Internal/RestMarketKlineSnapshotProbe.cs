using System.Globalization;
using System.Text.Json;
using Dalnono.Domain.Market.ValueObjects;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.LiveTrading.Execution;
using Microsoft.Extensions.Options;

namespace Dalnono.LiveTrading.Internal;

/// <summary>
/// Asks the exchange's REST API for the latest closed candle of a subscription and hands it to
/// the market-health tracker for every bot on that subscription, so after a stream outage the
/// health shows whether market data is current again and whether candles were missed (a gap).
/// An unreachable or refusing REST API throws ExchangeTransientException.
/// </summary>
internal sealed class RestMarketKlineSnapshotProbe : IMarketKlineSnapshotProbe
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<LiveTradingExecutionOptions> _options;
    private readonly IEnumerable<ISymbolMapper> _symbolMappers;
    private readonly ILiveTradingRuntime _runtime;
    private readonly MarketHealthTracker _healthTracker;

    public RestMarketKlineSnapshotProbe(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<LiveTradingExecutionOptions> options,
        IEnumerable<ISymbolMapper> symbolMappers,
        ILiveTradingRuntime runtime,
        MarketHealthTracker healthTracker)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _symbolMappers = symbolMappers;
        _runtime = runtime;
        _healthTracker = healthTracker;
    }

    public async Task ProbeLatestAsync(LiveCandleSubscription subscription, CancellationToken cancellationToken)
    {
        var candle = await FetchLatestClosedAsync(subscription, cancellationToken);
        if (candle is null)
        {
            return;
        }

        foreach (var bot in _runtime.GetRegisteredBots())
        {
            if (bot.Subscriptions.Any(s => string.Equals(s.Key, subscription.Key, StringComparison.OrdinalIgnoreCase)))
            {
                _healthTracker.OnMarketData(bot, candle);
            }
        }
    }

    internal async Task<LiveCandleUpdate?> FetchLatestClosedAsync(LiveCandleSubscription subscription, CancellationToken cancellationToken)
    {
        var isOkx = string.Equals(subscription.Exchange, "okx", StringComparison.OrdinalIgnoreCase);
        var mapper = _symbolMappers.First(m => string.Equals(m.Exchange, isOkx ? "okx" : "binance", StringComparison.OrdinalIgnoreCase));
        var symbol = mapper.ToExchangeSymbol(subscription.Symbol, subscription.MarketType);
        var url = isOkx ? OkxUrl(subscription, symbol) : BinanceUrl(subscription, symbol);

        string body;
        try
        {
            using var response = await _httpClientFactory.CreateClient().GetAsync(url, cancellationToken);
            body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new ExchangeTransientException(((int)response.StatusCode).ToString(CultureInfo.InvariantCulture), body, $"{subscription.Exchange} klines answered {(int)response.StatusCode}.");
            }
        }
        catch (HttpRequestException ex)
        {
            throw new ExchangeTransientException(null, ex.Message, $"{subscription.Exchange} klines are unreachable: {ex.Message}", ex);
        }

        using var doc = JsonDocument.Parse(body);
        var rows = isOkx ? doc.RootElement.GetProperty("data") : doc.RootElement;
        var interval = IntervalParser.TryParse(subscription.Timeframe) ?? TimeSpan.FromMinutes(1);
        var now = DateTimeOffset.UtcNow;
        LiveCandleUpdate? latest = null;
        foreach (var row in rows.EnumerateArray())
        {
            var openTime = DateTimeOffset.FromUnixTimeMilliseconds(ReadLong(row[0]));
            // Binance gives the close time (last millisecond); OKX marks a closed row with confirm "1".
            var closeTime = isOkx ? openTime + interval - TimeSpan.FromMilliseconds(1) : DateTimeOffset.FromUnixTimeMilliseconds(ReadLong(row[6]));
            var closed = isOkx ? row.GetArrayLength() > 8 && row[8].GetString() == "1" : closeTime <= now;
            if (!closed || (latest is not null && latest.OpenTime >= openTime.UtcDateTime))
            {
                continue;
            }

            latest = new LiveCandleUpdate(
                subscription.Exchange,
                subscription.MarketType,
                subscription.Symbol,
                subscription.Timeframe,
                openTime.UtcDateTime,
                closeTime.UtcDateTime,
                ReadDecimal(row[1]),
                ReadDecimal(row[2]),
                ReadDecimal(row[3]),
                ReadDecimal(row[4]),
                ReadDecimal(row[5]),
                IsClosed: true,
                DateTime.UtcNow);
        }

        return latest;
    }

    private string BinanceUrl(LiveCandleSubscription subscription, string symbol)
    {
        var options = _options.CurrentValue.Binance;
        var environment = subscription.Environment ?? BinanceEndpointResolver.ResolveEnvironment(options);
        var (baseUrl, path) = (subscription.MarketType ?? "spot").Trim().ToLowerInvariant() switch
        {
            "spot" or "" => (BinanceEndpointResolver.ResolveSpotPublicRestBaseUrl(environment, options), "/api/v3/klines"),
            "cm" => (BinanceEndpointResolver.ResolveCoinmPublicRestBaseUrl(environment, options), "/dapi/v1/klines"),
            _ => (BinanceEndpointResolver.ResolveUsdmPublicRestBaseUrl(environment, options), "/fapi/v1/klines"),
        };
        return $"{baseUrl}{path}?symbol={Uri.EscapeDataString(symbol)}&interval={Uri.EscapeDataString(subscription.Timeframe)}&limit=2";
    }

    /// <summary>OKX names hour, day and week bars in capitals (1H, 1D, 1W).</summary>
    private string OkxUrl(LiveCandleSubscription subscription, string instId)
    {
        var timeframe = subscription.Timeframe.Trim();
        var bar = timeframe.EndsWith('m') ? timeframe : timeframe.ToUpperInvariant();
        var baseUrl = OkxEndpointResolver.ResolveRestBaseUrl(_options.CurrentValue.Okx).TrimEnd('/');
        return $"{baseUrl}/api/v5/market/candles?instId={Uri.EscapeDataString(instId)}&bar={Uri.EscapeDataString(bar)}&limit=2";
    }

    private static long ReadLong(JsonElement value)
        => value.ValueKind == JsonValueKind.Number ? value.GetInt64() : long.Parse(value.GetString()!, CultureInfo.InvariantCulture);

    private static decimal ReadDecimal(JsonElement value)
        => value.ValueKind == JsonValueKind.Number
            ? value.GetDecimal()
            : decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
}
