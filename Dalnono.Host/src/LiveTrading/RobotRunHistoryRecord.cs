/*
 * Persists a Robot run's history together with the money and sizing facts captured when it
 * started. Capture reads a resolved money configuration and builds one of two shapes. A RobotUnit
 * source gives a compact unit-sizing snapshot, and any other source gives a full frozen
 * money-management snapshot. Enum values are stored as strings, and version numbers are stamped so
 * later readers can tell which shape they hold.
 */
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Money;

namespace Dalnono.Host.LiveTrading;

/// <summary>Versioned Robot history snapshot.</summary>
public sealed record RobotRunHistoryRecord
{
    /// <summary>
    /// RecordVersion has no initializer, so a record built without setting it carries 0 rather than
    /// this constant.
    /// </summary>
    public const int CurrentRecordVersion = 1;

    public int RecordVersion { get; init; }
    public string RunId { get; init; } = string.Empty;
    public string BotId { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? StoppedAt { get; init; }
    /// <summary>
    /// Defaults to "Running", so a record created without an explicit status reads as a live run.
    /// </summary>
    public string Status { get; init; } = "Running";
    public RobotHistoricalMoneySnapshot? MoneySnapshot { get; init; }
}

/// <summary>Strict Money/Sizing facts accepted at Robot start and persisted as exact historical truth.</summary>
public sealed record RobotHistoricalMoneySnapshot
{
    public const int CurrentSnapshotVersion = 1;

    public int SnapshotVersion { get; init; }
    public string ResolutionStatus { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string ExecutionRepresentation { get; init; } = string.Empty;
    /// <summary>
    /// Capture fills exactly one of Canonical and Unit and leaves the other null.
    /// </summary>
    public RobotHistoricalCanonicalMoneySnapshot? Canonical { get; init; }
    public RobotHistoricalUnitMoneySnapshot? Unit { get; init; }
    public DateTimeOffset CapturedAt { get; init; }

    internal static RobotHistoricalMoneySnapshot Capture(
        LiveStrategyBotDefinition definition,
        RobotMoneyResolution resolution,
        DateTimeOffset capturedAt)
    {
        // The config check runs before the source branch, so even a RobotUnit resolution without a
        // config throws here.
        var config = resolution.Config
            ?? throw new InvalidOperationException("Executable Robot money resolution has no config.");
        if (resolution.Source == RobotMoneySource.RobotUnit)
        {
            // An explicit CapitalMode on the definition wins, and only Unspecified falls back to
            // deriving the mode from CapitalConfig.
            var mode = definition.CapitalMode != CapitalMode.Unspecified
                ? definition.CapitalMode
                : Dalnono.Domain.Trading.OrderSizingUnit.FromCapitalConfig(definition.CapitalConfig);
            // Each mode reads its matching config field, and Percent is scaled by 100, so a stored
            // 0.05 becomes 5. Any other mode falls back to the definition's OrderSizingValue, or 0
            // when that is null.
            var size = mode switch
            {
                CapitalMode.Quote => config.BaseOrderSize,
                CapitalMode.Percent => config.BaseOrderPercent * 100m,
                CapitalMode.Base => config.BaseOrderQuantity,
                _ => definition.OrderSizingValue ?? 0m
            };
            // The label in OrderSizingUnit is derived from the same mode as the size, so the two
            // always agree, and an unrecognized mode is labelled UNKNOWN.
            return new()
            {
                SnapshotVersion = CurrentSnapshotVersion,
                ResolutionStatus = resolution.Status.ToString(),
                Source = resolution.Source.ToString(),
                ExecutionRepresentation = "RobotUnit",
                Unit = new()
                {
                    CapitalMode = mode.ToString(),
                    OrderSizingUnit = mode switch
                    {
                        CapitalMode.Quote => "QUOTE",
                        CapitalMode.Percent => "PERCENT",
                        CapitalMode.Base => "BASE",
                        _ => "UNKNOWN"
                    },
                    OrderSizingValue = size
                },
                CapturedAt = capturedAt
            };
        }

        // Values are copied from the frozen config rather than the raw resolution config, so the
        // snapshot records what FreezeConfig returned.
        var frozen = RobotMoneyResolver.FreezeConfig(config);
        // SchemaVersion is fixed at 1 for this canonical layout, independently of SnapshotVersion
        // on the outer snapshot.
        return new()
        {
            SnapshotVersion = CurrentSnapshotVersion,
            ResolutionStatus = resolution.Status.ToString(),
            Source = resolution.Source.ToString(),
            ExecutionRepresentation = "CanonicalMoneyManagement",
            Canonical = new()
            {
                SchemaVersion = 1,
                Mode = frozen.Mode.ToString(),
                BaseSizingMode = frozen.BaseSizingMode.ToString(),
                BaseOrderSize = frozen.BaseOrderSize,
                BaseOrderPercent = frozen.BaseOrderPercent,
                BaseOrderQuantity = frozen.BaseOrderQuantity,
                Multiplier = frozen.Multiplier,
                MaxSteps = frozen.MaxSteps,
                MaxPositionRatio = frozen.MaxPositionRatio,
                MaxTotalPositionRatio = frozen.MaxTotalPositionRatio,
                MaxSequenceNotional = frozen.MaxSequenceNotional,
                AfterMaxStepAction = frozen.AfterMaxStepAction.ToString(),
                AfterMaxStepCooldownMinutes = frozen.AfterMaxStepCooldownMinutes,
                ContinueAtMaxStep = frozen.ContinueAtMaxStep,
                ResetAfterWin = frozen.ResetAfterWin,
                ResetAfterLoss = frozen.ResetAfterLoss
            },
            CapturedAt = capturedAt
        };
    }
}

/// <summary>
/// A flat, string-typed copy of the frozen money configuration, so a stored history entry can be
/// read without the original enum types.
/// </summary>
public sealed record RobotHistoricalCanonicalMoneySnapshot
{
    public int SchemaVersion { get; init; }
    public string Mode { get; init; } = string.Empty;
    public string BaseSizingMode { get; init; } = string.Empty;
    public decimal BaseOrderSize { get; init; }
    public decimal BaseOrderPercent { get; init; }
    public decimal BaseOrderQuantity { get; init; }
    public decimal Multiplier { get; init; }
    public int MaxSteps { get; init; }
    public decimal MaxPositionRatio { get; init; }
    public decimal MaxTotalPositionRatio { get; init; }
    public decimal MaxSequenceNotional { get; init; }
    public string AfterMaxStepAction { get; init; } = string.Empty;
    /// <summary>
    /// A null cooldown from the frozen config is stored as null rather than as 0.
    /// </summary>
    public int? AfterMaxStepCooldownMinutes { get; init; }
    public bool ContinueAtMaxStep { get; init; }
    public bool ResetAfterWin { get; init; }
    public bool ResetAfterLoss { get; init; }
}
