/*
 * Enumerates actions for when a maximum step is reached, read from and written to JSON by member
 * name.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnono.Domain.Trading;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AfterMaxStepAction
{
    Block,
    Hold,
    ResetToBase,
    CooldownThenReset,
    /// <summary>
    /// Aliases share an earlier value; for example, StopAfterMax equals Block.
    /// </summary>
    StopAfterMax = Block,
    Continue = Hold,
    Cooldown = CooldownThenReset,
}
