/*
 * Turns a strategy's position-sizing settings into a backtest money baseline that says whether
 * sizing is missing, invalid, unsupported or usable. The baseline keeps the parsed config and any
 * parse error alongside that status.
 */
using System.IO;
using Dalnono.Domain.StrategyAst;
using Dalnono.Domain.Trading;

namespace Dalnono.Application.Backtest;

public sealed record BacktestMoneyBaseline(
    BacktestMoneyBaselineStatus Status,
    MoneyManagementConfig? Config,
    string? Error)
{
    /// <summary>
    /// One shared instance for the case where no sizing is given, with no config and no error.
    /// </summary>
    public static BacktestMoneyBaseline Missing { get; } =
        new(BacktestMoneyBaselineStatus.Missing, null, null);
}

public sealed class FixedQuantityNotSupportedException : Exception
{
    public FixedQuantityNotSupportedException(decimal? baseOrderQuantity)
        : base("固定数量仓位暂不支持回测,请改用固定金额或资金百分比。")
    {
        BaseOrderQuantity = baseOrderQuantity;
    }

    public decimal? BaseOrderQuantity { get; }
}

public static class BacktestMoneyBaselineResolver
{
    /// <summary>
    /// An explicit MoneyManagement config takes precedence, and PositionSizing is parsed only when
    /// MoneyManagement is null.
    /// </summary>
    public static BacktestMoneyBaseline Resolve(PositionSizingNodeConfig node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.MoneyManagement is not null
            ? Classify(node.MoneyManagement)
            : Resolve(node.PositionSizing);
    }

    public static BacktestMoneyBaseline Resolve(PositionSizingAst? sizing)
    {
        if (sizing is null)
        {
            return BacktestMoneyBaseline.Missing;
        }

        try
        {
            // Only InvalidDataException is caught and turned into an Invalid baseline carrying its
            // message; other exceptions from parsing propagate to the caller.
            return Classify(StrategyMoneyManagementAstAdapter.Parse(sizing));
        }
        catch (InvalidDataException ex)
        {
            return new BacktestMoneyBaseline(
                BacktestMoneyBaselineStatus.Invalid,
                null,
                ex.Message);
        }
    }

    private static BacktestMoneyBaseline Classify(MoneyManagementConfig config)
    {
        // Fixed-quantity sizing is marked Unsupported but keeps its config, so callers can still
        // inspect it; every other mode is Valid.
        return config.BaseSizingMode == MoneyManagementBaseSizingMode.FixedQuantity
            ? new BacktestMoneyBaseline(BacktestMoneyBaselineStatus.Unsupported, config, null)
            : new BacktestMoneyBaseline(BacktestMoneyBaselineStatus.Valid, config, null);
    }
}
