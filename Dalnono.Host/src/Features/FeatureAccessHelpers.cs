/*
 * Decides whether a strategy request counts as advanced and turns a membership snapshot into plan
 * limits. IsAdvancedStrategyRequest first checks the template id against a fixed set of basic
 * templates. If that check does not decide, it scans the config keys recursively. The Resolve
 * methods read IsMember and Tier and map tier names to hardcoded limits. Only the per-bot symbol
 * limit uses a positive value from the snapshot before it looks at the tier.
 */
using System.Collections;
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Features;

public static class FeatureAccessHelpers
{
    /// <summary>
    /// The set ignores case, and callers also trim the id first, so " SMACross " counts as basic.
    /// Any non-blank id that is not in the set makes the request advanced.
    /// </summary>
    private static readonly HashSet<string> BasicStrategyTemplateIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "smacross",
        "alwaysbuyonce",
        "customdsl",
        "fiveminmomentum",
        "fiveminutemomentum"
    };

    public static bool IsAdvancedStrategyRequest(
        string? strategyTemplateId,
        IDictionary? strategyConfig)
    {
        // A null or blank id settles nothing, so the config alone decides. A basic template can
        // still be advanced if its config has matching keys.
        if (!string.IsNullOrWhiteSpace(strategyTemplateId))
        {
            var normalizedTemplate = strategyTemplateId.Trim().ToLowerInvariant();
            if (!BasicStrategyTemplateIds.Contains(normalizedTemplate))
            {
                return true;
            }
        }

        return ContainsAdvancedStrategyConfig(strategyConfig);
    }

    private static bool ContainsAdvancedStrategyConfig(IDictionary? config)
    {
        if (config is null || config.Count == 0)
        {
            return false;
        }

        foreach (var rawKey in config.Keys)
        {
            // Keys that are not strings are neither checked nor searched for nested dictionaries.
            if (rawKey is not string key)
            {
                continue;
            }

            var normalizedKey = key.Trim().ToLowerInvariant();
            if (normalizedKey is "cloudstrategy"
                or "cloudstrategybinding"
                or "cloudstrategyid"
                or "strategycloudid"
                or "boundcloudstrategy"
                or "advancedstrategy"
                or "advancedstrategyconfig")
            {
                return true;
            }

            // Any key containing "advanced" or "cloud" matches, for example "useCloudSignals", so
            // most of the exact names above would match here anyway.
            if (normalizedKey.Contains("advanced", StringComparison.OrdinalIgnoreCase)
                || normalizedKey.Contains("cloud", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Only values that are IDictionary are searched, at any depth. Dictionaries held
            // inside lists are not searched.
            if (config[key] is IDictionary nested && ContainsAdvancedStrategyConfig(nested))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 根据会员计划计算允许的最大 Bot 标的数。
    /// </summary>
    public static int ResolveMaxBotSymbolsPerBot(CloudMembershipStatusDto membership)
    {
        // Use the value from membership snapshot if available
        if (membership.MaxBotSymbolsPerBot > 0)
        {
            // This check runs before IsMember, so a positive snapshot value applies even to a
            // non-member.
            return membership.MaxBotSymbolsPerBot;
        }

        // Free tier: 1 symbol per bot
        if (!membership.IsMember)
        {
            return 1;
        }

        // Member tiers
        var tier = membership.Tier?.ToLowerInvariant() ?? "";
        // The tier is lowercased but not trimmed, so " pro" matches no tier. A null or unknown
        // tier falls through to 1.
        if (tier == "ultimate")
        {
            return 10;
        }

        if (tier == "pro")
        {
            return 5;
        }

        if (tier == "basic" || tier == "plus")
        {
            return 3;
        }

        return 1;
    }

    /// <summary>
    /// 根据会员计划计算允许的最大 Bot 数量（多标的 Bot 按 1 计算）。
    /// </summary>
    public static int ResolveMaxBots(CloudMembershipStatusDto membership)
    {
        // Free tier: 1 bot
        if (!membership.IsMember)
        {
            return 1;
        }

        // Member tiers
        var tier = membership.Tier?.ToLowerInvariant() ?? "";
        if (tier == "ultimate")
        {
            return 50;
        }

        if (tier == "pro")
        {
            return 10;
        }

        if (tier == "basic" || tier == "plus")
        {
            return 3;
        }

        // Fallback to free tier
        return 1;
    }

    /// <summary>
    /// 根据会员计划计算允许的最大交易所数量。
    /// </summary>
    public static int ResolveMaxExchanges(CloudMembershipStatusDto membership)
    {
        // Free tier: 1 exchange
        if (!membership.IsMember)
        {
            return 1;
        }

        // Member tiers
        var tier = membership.Tier?.ToLowerInvariant() ?? "";
        if (tier == "ultimate")
        {
            return 2;
        }

        if (tier == "pro")
        {
            return 2;
        }

        if (tier == "basic" || tier == "plus")
        {
            return 1;
        }

        // Fallback to free tier
        return 1;
    }
}
