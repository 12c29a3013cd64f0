namespace Dalnono.Application.Backtest.Abstractions;

/// <summary>
/// Template descriptor returned by <see cref="IStrategyDiscovery"/>.
/// Minimal but sufficient for UIs to build a parameter form and show a short description.
/// </summary>
public sealed record StrategyTemplateDescriptor(
    string Id,                  // e.g., "IndicatorThreshold"
    string DisplayName,         // Human-friendly name
    string Description,         // Short description
    // declarative config fields for building UI forms
    IReadOnlyList<StrategyConfigFieldDescriptor> SupportedConfigFields
);

/// <summary>
/// Configuration field descriptor for a template.
/// Consumers (UI/forms) can use this to perform basic validation and visual hints.
/// </summary>
public sealed record StrategyConfigFieldDescriptor(
    string Key,                         // Field key/name, e.g. "ThresholdBoundary"
    string DisplayName,                 // UI label, can be localized
    string ValueType,                   // "int" | "decimal" | "string" | "bool" | "number"
    bool Required,                      // Whether the field must be provided
    object? DefaultValue,              // Default value if not provided (can be null)
    string? Description                 // Tooltip/preview text
);
