using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Dalnono.Domain.Trading.MoneyManagementMath;

namespace Dalnono.Domain.Trading;

/// <summary>
/// Serialized by member name, so renaming a member changes the stored JSON text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AfterMaxStepAction
{
    Block,
    Hold,
    ResetToBase,
    CooldownThenReset
}
