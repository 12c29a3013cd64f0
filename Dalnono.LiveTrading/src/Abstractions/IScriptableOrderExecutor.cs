/*
 * Order executor that also takes scripted steps for execute, query and cancel, plus optional
 * exchange cash and position quantity for reconcile.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface IScriptableOrderExecutor : ILiveOrderExecutor
{
    void ScriptExecuteAsync(params ExecuteScriptStep[] steps);
    void ScriptQueryOrderAsync(params QueryOrderScriptStep[] steps);
    void ScriptCancelAsync(params CancelScriptStep[] steps);
    void ScriptReconcileAsync(decimal? exchangeCash, decimal? exchangePositionQuantity);
    void ResetScripts();
}
