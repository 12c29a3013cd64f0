using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.LiveTrading.Execution;

/// <summary>
/// One exchange reply, read whole, so callers can look at the exchange's own error code in the
/// body even when the HTTP status is not a success.
/// </summary>
internal sealed record ExchangeRestResponse(HttpStatusCode StatusCode, string Body)
{
    /// <summary>
    /// Exchanges send most numbers as strings, and OKX sends "" for a number it has not got yet
    /// (avgPx of an unfilled order), so decimals read from numbers, numeric strings or "" (zero).
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new LenientDecimalConverter() },
    };

    public bool IsSuccessStatusCode => (int)StatusCode is >= 200 and <= 299;

    public T? Deserialize<T>() => JsonSerializer.Deserialize<T>(Body, SerializerOptions);

    private sealed class LenientDecimalConverter : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                return reader.GetDecimal();
            }

            var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0m;
        }

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value);
    }
}
