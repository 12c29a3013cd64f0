/*
 * Defines three string constants for a visual capability status, so comparisons against them must
 * match this exact camel-case text.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnono.Domain.Trading;

namespace Dalnono.Domain.StrategyAst.Capability;

public static class VisualCapabilityStatusValues
{
    public const string Supported = "supported";
    public const string ReadOnly = "readOnly";
    public const string Hidden = "hidden";
}
