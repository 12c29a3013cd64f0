/*
 * Contract for sizing the next order and for updating money-management totals after a trade
 * closes.
 */
namespace Dalnono.Domain.Trading;

public interface IMoneyManagementService
{
    (MoneyManagementCalculation Calculation, MoneyManagementSummary? UpdatedSummary) CalculateNextOrderSize(
        MoneyManagementConfig config,
        MoneyManagementState state,
        decimal accountEquity,
        MoneyManagementSummary? summary = null,
        decimal currentPositionNotional = 0m);

    /// <summary>
    /// Returns a summary that includes the realized profit or loss; the summary argument defaults
    /// to null.
    /// </summary>
    MoneyManagementSummary UpdateAfterTradeClosed(
        MoneyManagementConfig config,
        MoneyManagementState state,
        decimal realizedPnl,
        MoneyManagementSummary? summary = null);
}
