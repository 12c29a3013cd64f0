namespace Dalnono.Domain.StrategyAst.Capability;

/// <summary>
/// Classification constants for capability entries, stable wire values across versions.
/// </summary>
public static class CapabilityClassificationValues
{
    /// <summary>
    /// Wire strings are camelCase and must stay byte-identical for clients.
    /// </summary>
    public const string Supported = "supported";
    public const string ReadOnlyLegacy = "readOnlyLegacy";
    public const string Unsupported = "unsupported";
    public const string EnvironmentDependent = "environmentDependent";
    public const string SupportedWithUpper = "supportedWithUpper";
    public const string SupportedWithNonNegativeTolerance = "supportedWithNonNegativeTolerance";
}
