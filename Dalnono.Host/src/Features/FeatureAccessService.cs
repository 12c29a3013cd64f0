/*
 * Decides whether a feature gate is open for the current cloud authorization. CheckAsync fetches
 * the effective authorization once per call and uses a switch on the gate to decide access. When
 * access is denied, a second switch picks the refusal code and message. Both outcomes return the
 * authorization snapshot with the result.
 */
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Contracts;
using Microsoft.Extensions.Hosting;

namespace Dalnono.Host.Features;

public sealed class FeatureAccessService : IFeatureAccessService
{
    private readonly ICloudAuthorizationService _cloudAuthorizationService;
    private readonly IHostEnvironment _environment;

    public FeatureAccessService(
        ICloudAuthorizationService cloudAuthorizationService,
        IHostEnvironment environment)
    {
        _cloudAuthorizationService = cloudAuthorizationService;
        _environment = environment;
    }

    public async Task<FeatureAccessResult> CheckAsync(FeatureGate gate, CancellationToken cancellationToken = default)
    {
        // The authorization is fetched before the gate is examined, even for gates that are always
        // open.
        var authorization = await _cloudAuthorizationService.GetEffectiveAuthorizationAsync(cancellationToken);
        var membership = authorization.Membership;

        // MultiSimBots is also open in the Development environment, whatever the membership.
        // MultiSymbolBot depends on the helper's limit: a non-member whose snapshot limit is 0
        // gets 1 and is denied, while a "basic" member gets 3 and is allowed. Any gate value not
        // listed is denied.
        var allowed = gate switch
        {
            FeatureGate.BasicBacktest => true,
            FeatureGate.SingleSimBot => true,
            FeatureGate.MultiSimBots => _environment.IsDevelopment() || membership.AllowMultiBots,
            FeatureGate.FullBacktestStatistics => membership.AllowAdvancedStatistics,
            FeatureGate.AdvancedStrategies => membership.AllowAdvancedStrategies,
            FeatureGate.StrategyCloudSync => membership.AllowStrategyCloudSync,
            FeatureGate.MultiSymbolBot => FeatureAccessHelpers.ResolveMaxBotSymbolsPerBot(membership) > 1,
            _ => false
        };

        if (allowed)
        {
            return new FeatureAccessResult(true, gate, "ok", "Feature is available.", authorization);
        }

        // This switch is reached only on denial, so BasicBacktest and SingleSimBot never get here.
        // Gates not listed, including undefined enum values, get the generic code.
        var (code, message) = gate switch
        {
            FeatureGate.MultiSimBots => (
                "membership_required_multi_sim_bots",
                "This feature requires an active membership to run more than one simulated bot."
            ),
            FeatureGate.FullBacktestStatistics => (
                "membership_required_full_backtest_statistics",
                "This feature requires an active membership to view full backtest statistics."
            ),
            FeatureGate.AdvancedStrategies => (
                "membership_required_advanced_strategies",
                "This feature requires an active membership to use advanced strategy capabilities."
            ),
            FeatureGate.StrategyCloudSync => (
                "membership_required_strategy_cloud_sync",
                "This feature requires an active membership to upload or sync cloud strategies."
            ),
            FeatureGate.MultiSymbolBot => (
                "membership_required_multi_symbol_bot",
                "This feature requires a plan that supports more than one symbol per bot."
            ),
            _ => (
                "feature_not_available",
                "This feature is not available in the current plan."
            )
        };

        return new FeatureAccessResult(false, gate, code, message, authorization);
    }
}
