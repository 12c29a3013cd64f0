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

    public static IResult Reply(object value, int status = 200) => Results.Content(Text(value), "application/json", Encoding.UTF8, status);
}
