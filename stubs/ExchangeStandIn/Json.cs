// Stand-in helper for the JSON bodies Binance and OKX send: field names exactly as written
// (Binance events use both "e" and "E"), so no camelCase policy.
using System.Text;
using System.Text.Json;

namespace ExchangeStandIn;

/// <summary>Writes bodies with the field names as given in code.</summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Options = new();

    public static string Text(object value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Decimal as Binance spot writes it: eight places, e.g. "0.00100000".</summary>
    public static string D8(decimal v) => Math.Round(v, 8).ToString("F8", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Decimal without trailing zeros, as USD-M and OKX write it, e.g. "0.001".</summary>
    public static string D(decimal v) => Math.Round(v, 8).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    public static IResult Reply(object value, int status = 200) => Results.Content(Text(value), "application/json", Encoding.UTF8, status);
}
