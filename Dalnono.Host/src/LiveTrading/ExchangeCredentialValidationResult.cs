/*
 * Holds the outcome of a credential check as a validity flag, message and optional code, plus two
 * JSON shapes that read the "code" and "msg" fields of an error body.
 */
namespace Dalnono.Host.LiveTrading;

public sealed record ExchangeCredentialValidationResult(
    bool IsValid,
    string Message,
    string? Code = null
);

internal sealed class BinanceValidationError
{
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public long? Code { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("msg")]
    public string? Message { get; set; }
}

internal sealed class OkxValidationResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public string? Code { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("msg")]
    public string? Message { get; set; }
}
