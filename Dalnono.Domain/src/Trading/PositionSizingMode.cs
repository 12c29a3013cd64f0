/*
 * Position sizing modes, read from and written to JSON by member name.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.Trading;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PositionSizingMode
{
    Fixed,
    Martingale,
    AntiMartingale,
    /// <summary>
    /// Disabled, NoStake and Unspecified all equal Fixed.
    /// </summary>
    Disabled = Fixed,
    NoStake = Fixed,
    Unspecified = Fixed,
}
