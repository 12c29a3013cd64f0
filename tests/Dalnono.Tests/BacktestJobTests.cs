/*
 * Drives the backtest HTTP API end to end against the real Program held by the shared fixture. A
 * SmaCross run is followed from preflight, through polling, to its stored result, candles, event
 * stream and gated statistics. Other requests check the refusals for a missing symbol, for several
 * symbols, for an advanced strategy and for an unknown job. Every body comes from the one Request
 * builder, so every run covers the same three days of the previous month. The last two tests cover
 * the TradingView cross-check: exporting a Pine script from a job's stored AST, importing a CSV
 * trade list, and how the exporter names its variables.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Backtest.ExternalValidation;
using Dalnono.Domain.StrategyAst;
using Xunit;

namespace Dalnono.Tests;

/// <summary>
/// The backtest jobs through the real Program, its candles taken from the exchange stand-in's kline
/// archive: start, preflight, status, list, candles, events, the paid gates and the TradingView
/// cross-check. The stand-in's accounts are unpaid, so paid features are tried up to their refusal.
/// </summary>
public sealed class BacktestJobTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// xUnit's class fixture creates this host once for every test in the class.
    /// </summary>
    private readonly HostFixture _host;

    public BacktestJobTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>Three days of 1h candles in the previous month, which the archive serves as one monthly zip.</summary>
    private static object Request(string templateId, params string[] symbols)
    {
        // This is the first day of the previous month in UTC. The window runs from its third day
        // to its sixth, which gives 3 × 24 = 72 hourly candles inside one monthly archive file.
        var month = new DateTimeOffset(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(-1);
        // With no symbols, the single symbol falls back to an empty string and the array is empty,
        // which is how the missing-symbol refusal is reached. Only SmaCross gets a config, with a
        // fast period of 3 and a slow period of 8.
        return new
        {
            marketType = "spot",
            symbol = symbols.FirstOrDefault() ?? "",
            symbols,
            timeframe = "1h",
            from = month.AddDays(2),
            to = month.AddDays(5),
            activeIntervals = Array.Empty<object>(),
            strategyTemplateId = templateId,
            strategyConfig = templateId == "SmaCross" ? new Dictionary<string, object> { ["fastPeriod"] = 3, ["slowPeriod"] = 8 } : null,
            initialCapital = 10000m,
            feeRate = 0.001m,
        };
    }

    [Fact]
    public async Task A_template_backtest_runs_from_archive_data_to_its_result()
    {
        using var client = _host.CreateClient();

        var templates = await client.GetFromJsonAsync<JsonElement>("/api/backtests/templates");
        Assert.Contains(templates.EnumerateArray(), t => t.GetProperty("id").GetString() == "SmaCross");

        // Preflight counts the candles available for the window without starting a job. The count
        // of 72 matches three days of hourly bars.
        using var preflight = await client.PostAsJsonAsync("/api/backtests/preflight", Request("SmaCross", "BTCUSDT"));
        var preflightBody = await preflight.Content.ReadAsStringAsync();
        Assert.True(preflight.IsSuccessStatusCode, preflightBody);
        Assert.Equal(72, JsonDocument.Parse(preflightBody).RootElement.GetProperty("availableCandleCount").GetInt32());

        using var start = await client.PostAsJsonAsync("/api/backtests", Request("SmaCross", "BTCUSDT"));
        var startBody = await start.Content.ReadAsStringAsync();
        Assert.True(start.IsSuccessStatusCode, startBody);
        var jobId = JsonDocument.Parse(startBody).RootElement.GetProperty("jobId").GetString();

        JsonElement state = default;
        // Polls up to 100 times at 200 ms each, about 20 seconds, and stops at either terminal
        // status. If the job is still running after that, the next assert prints the last state
        // read.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            state = await client.GetFromJsonAsync<JsonElement>($"/api/backtests/{jobId}");
            // The status arrives as the enum's number, so it is cast back to BacktestJobStatus
            // before the comparison.
            if ((BacktestJobStatus)state.GetProperty("status").GetInt32() is BacktestJobStatus.Succeeded or BacktestJobStatus.Failed) break;
            await Task.Delay(200);
        }

        Assert.True(state.GetProperty("result").ValueKind == JsonValueKind.Object, state.ToString());
        // The month's archive zip and the job store sit under the run's own folders.
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("DALNONO_MARKET_DATA_DIR")!, "BinanceData", "spot", "BTCUSDT", "1h", "monthly",
            $"BTCUSDT-1h-{DateTime.UtcNow.AddMonths(-1):yyyy-MM}.zip")));
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("DALNONO_APPDATA_DIR")!, "backtest_jobs.json")));
        // A crossover with periods 3 and 8 over 72 bars is expected to produce at least one trade.
        Assert.NotEmpty(state.GetProperty("result").GetProperty("trades").EnumerateArray());

        var jobs = await client.GetFromJsonAsync<JsonElement>("/api/backtests?limit=10");
        Assert.Contains(jobs.EnumerateArray(), j => j.GetProperty("jobId").GetString() == jobId);

        var candles = await client.GetFromJsonAsync<JsonElement>($"/api/backtests/{jobId}/candles");
        // The job's candle endpoint returns the same 72 bars that preflight counted.
        Assert.Equal(72, candles.GetArrayLength());

        // A finished job's stream sends its snapshot and closes.
        var events = await client.GetStringAsync($"/api/backtests/{jobId}/events");
        // GetStringAsync returns only once the server ends the stream, so reaching these asserts
        // shows that a finished job's stream closes.
        Assert.StartsWith("event: progress", events);
        Assert.Contains("\"percent\":100", events);

        using var statistics = await client.GetAsync($"/api/backtests/{jobId}/statistics");
        // The host's account is unpaid, so full statistics are refused with 403 and the membership
        // code in the body.
        Assert.Equal(HttpStatusCode.Forbidden, statistics.StatusCode);
        Assert.Contains("membership_required_full_backtest_statistics", await statistics.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Paid_and_wrong_requests_are_refused()
    {
        using var client = _host.CreateClient();

        // A request with no symbols is refused as a 400 with a message, not as a membership 403.
        using var noSymbol = await client.PostAsJsonAsync("/api/backtests", Request("SmaCross"));
        Assert.Equal(HttpStatusCode.BadRequest, noSymbol.StatusCode);
        Assert.Contains("At least one symbol is required.", await noSymbol.Content.ReadAsStringAsync());

        // Two symbols pass validation but stop at the multi-symbol membership gate.
        using var twoSymbols = await client.PostAsJsonAsync("/api/backtests", Request("SmaCross", "BTCUSDT", "ETHUSDT"));
        Assert.Equal(HttpStatusCode.Forbidden, twoSymbols.StatusCode);
        Assert.Contains("membership_required_multi_symbol_bot", await twoSymbols.Content.ReadAsStringAsync());

        // GridMaster is gated as an advanced strategy for the unpaid account.
        using var advanced = await client.PostAsJsonAsync("/api/backtests", Request("GridMaster", "BTCUSDT"));
        Assert.Equal(HttpStatusCode.Forbidden, advanced.StatusCode);
        Assert.Contains("membership_required_advanced_strategies", await advanced.Content.ReadAsStringAsync());

        using var unknown = await client.GetAsync("/api/backtests/no-such-job/statistics");
        // An unknown job id gives 404, not the membership 403 that a real job's statistics get.
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task TradingView_cross_check_exports_a_script_and_imports_trades()
    {
        using var client = _host.CreateClient();
        // The strategy's AST as a started job stores it.
        using var start = await client.PostAsJsonAsync("/api/backtests", Request("SmaCross", "BTCUSDT"));
        // The job is not waited on, because only its strategyAst is needed and the first status
        // read already carries it.
        var jobId = JsonDocument.Parse(await start.Content.ReadAsStringAsync()).RootElement.GetProperty("jobId").GetString();
        var job = await client.GetFromJsonAsync<JsonElement>($"/api/backtests/{jobId}");

        // The export takes the AST as stored, along with the name, cash, fixed quantity, fee and
        // slippage settings.
        using var pine = await client.PostAsJsonAsync("/api/developer/strategy-validation/pine-script", new
        {
            strategyAst = job.GetProperty("strategyAst"),
            strategyName = "SMA check",
            initialCash = 10000m,
            fixedQuantity = 1m,
            feeRate = 0.001m,
            slippage = 0m,
        });
        var script = await pine.Content.ReadAsStringAsync();
        Assert.True(pine.IsSuccessStatusCode, script);
        Assert.Contains("strategy(", script);

        // The CSV holds one long trade: exit 102 minus entry 100.5 on 1 contract gives the 1.5
        // profit read back below.
        const string csv = "Trade #,Type,Entry Time,Exit Time,Entry Price,Exit Price,Contracts,Profit\n"
            + "1,Long,2026-01-02 10:00,2026-01-02 14:00,100.5,102,1,1.5\n";
        using var import = await client.PostAsJsonAsync("/api/developer/strategy-validation/import-trades", new { csvText = csv });
        var trades = await import.Content.ReadAsStringAsync();
        Assert.True(import.IsSuccessStatusCode, trades);
        // The import returns a JSON array of trades, and its first element is the CSV's only row.
        var trade = JsonDocument.Parse(trades).RootElement[0];
        Assert.Equal("Long", trade.GetProperty("direction").GetString());
        Assert.Equal(1.5m, trade.GetProperty("profit").GetDecimal());
    }

    [Fact]
    public void Pine_export_declares_an_average_on_two_price_fields_under_two_names()
    {
        var strategy = new StrategyPipelineDefinition
        {
            Signal = new SignalNodeConfig
            {
                Rules =
                [
                    new RuleAst
                    {
                        Name = "close over open",
                        Condition = new CrossConditionAst
                        {
                            Left = new IndicatorValueAst { Indicator = IndicatorKind.Ma, Period = 5, SourceField = PriceFieldKind.Close },
                            Right = new IndicatorValueAst { Indicator = IndicatorKind.Ma, Period = 5, SourceField = PriceFieldKind.Open },
                        },
                        Actions = [new TradeActionAst { ActionType = TradeActionType.OpenPosition, Side = PositionSide.Long }]
                    }
                ]
            }
        };

        var script = new TradingViewPineScriptExporter().Export(strategy, new PineScriptExportOptions("check", 10000m, 1m, 0.001m));

        // Takes the name left of " = " on each line that assigns a ta. call. Both averages use
        // period 5 and differ only in source field, so two distinct names show that close and open
        // were not merged into one variable.
        var declared = script.Split('\n').Where(line => line.Contains(" = ta.")).Select(line => line.Split(" = ")[0]).ToList();
        Assert.Equal(2, declared.Distinct().Count());
    }
}
