/*
 * Exposes two developer HTTP endpoints for checking strategies against TradingView. One turns a
 * strategy definition, or a strategy AST converted into one, into Pine Script text using
 * cleaned-up export options. The other parses trade CSV text into trade records. Bad input is
 * answered with a 400 carrying an error message.
 */
using Dalnono.Backtest.ExternalValidation;
using Dalnono.Domain.StrategyAst;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnono.Host.Controllers;

[ApiController]
[Route("api/developer/strategy-validation")]
public sealed class StrategyValidationController : ControllerBase
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    [HttpPost("pine-script")]
    [ProducesResponseType(typeof(PineScriptExportResponse), StatusCodes.Status200OK)]
    public ActionResult<PineScriptExportResponse> ExportPineScript([FromBody] PineScriptExportRequest request)
    {
        // An explicit StrategyDefinition wins, and the AST is converted only when no definition is
        // given. A request with neither leaves definition null.
        var definition = request.StrategyDefinition
            ?? (request.StrategyAst is null
                ? null
                : StrategyPipelineAdapter.FromAst(request.StrategyAst, null, null));
        if (definition is null)
                                             return BadRequest(new { error = "StrategyDefinition or StrategyAst is required." });

        var exporter = new TradingViewPineScriptExporter();
        // Out-of-range numbers are replaced rather than rejected. InitialCash of 0 or less becomes
        // 10,000 and FixedQuantity of 0 or less becomes 1. A FeeRate of -0.001 is clamped to 0.
        var script = exporter.Export(definition, new PineScriptExportOptions(
            StrategyName: string.IsNullOrWhiteSpace(request.StrategyName) ? "Dalnono TradingView Validation" : request.StrategyName,
            InitialCapital: request.InitialCash <= 0 ? 10_000m : request.InitialCash,
            FixedQuantity: request.FixedQuantity <= 0 ? 1m : request.FixedQuantity,
            FeeRate: Math.Max(0m, request.FeeRate),
            Slippage: Math.Max(0m, request.Slippage)));
        return Ok(new PineScriptExportResponse(script));
    }

    [HttpPost("import-trades")]
    [ProducesResponseType(typeof(IReadOnlyList<ExternalTradeRecord>), StatusCodes.Status200OK)]
    public ActionResult<IReadOnlyList<ExternalTradeRecord>> ImportTrades([FromBody] TradingViewCsvImportRequest request)
    {
        try
        {
            var importer = new TradingViewTradeCsvImporter();
            return Ok(importer.ImportText(request.CsvText));
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or ArgumentException)
        {
            return BadRequest(new { error = ex.Message });
        }
    }
}

/// <summary>
/// Request body for the Pine Script export; either StrategyDefinition or StrategyAst must be set.
/// </summary>
public sealed record PineScriptExportRequest(
    Dalnono.Domain.StrategyAst.StrategyPipelineDefinition? StrategyDefinition,
    Dalnono.Domain.StrategyAst.StrategyAst? StrategyAst,
    string StrategyName,
    decimal InitialCash,
    decimal FixedQuantity,
    decimal FeeRate,
    decimal Slippage);

public sealed record PineScriptExportResponse(string Script);
