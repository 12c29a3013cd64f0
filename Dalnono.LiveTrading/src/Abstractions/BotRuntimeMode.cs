namespace Dalnono.LiveTrading.Abstractions;

using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Simulation is the zero value, so an unset field means Simulation.
/// </summary>
public enum BotRuntimeMode
{
    Simulation,
    Live,
    /// <summary>Not live: the same value as Simulation.</summary>
    Shadow = Simulation
}
