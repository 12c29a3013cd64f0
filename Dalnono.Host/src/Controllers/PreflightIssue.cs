using Dalnono.Backtest;
using Dalnono.Domain.Market;
using Dalnono.Domain.Trading;
using Dalnono.LiveTrading.Abstractions;
using LiveStrategyBotDefinition = Dalnono.LiveTrading.Abstractions.LiveStrategyBotDefinition;
using Dalnono.LiveTrading.Money;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Dalnono.Host.Controllers;

/// <summary>
/// Comprehensive bot preflight: capital config, credentials, sizing unit, default fallback — the "can this
/// bot actually trade / has it got capital?" blockers a broker SDK check alone can't catch.
/// </summary>
public sealed record PreflightIssue(string Code, string Severity, string Title, string Message, string? Hint = null, string? ActionTarget = null)
{
    public static class Severities
    {
        /// <summary>
        /// Severity values are lowercase wire strings that clients compare exactly.
        /// </summary>
        public const string Pass = "pass";
        public const string Warn = "warn";
        public const string Block = "block";
    }

    /// <summary>
    /// Host-owned semantic routing target. The UI maps these ids to pages/anchors; it must not match on
    /// issue Code or route strings.
    /// </summary>
    public static class ActionTargets
    {
        /// <summary>
        /// These ids are a contract with the UI. Renaming one breaks its page mapping.
        /// </summary>
        public const string BotEdit = "bot/edit";
        public const string SettingsSafety = "settings/safety";
        public const string SettingsCredentials = "settings/credentials";
        public const string SettingsMembership = "settings/membership";
    }
}

public sealed record RobotMoneyResolutionPreview(
    string Status,
    string Source,
    bool FromFrozen,
    bool UsesMoneyManagementService,
    string? ErrorCode,
    string? Error,
    bool HasRobotExplicit,
    bool HasRobotUnit,
    MoneyManagementConfig EffectiveMoneyManagement)
{
    /// <summary>
    /// The enum fields are sent as their names so the preview keeps no link to the runtime types.
    /// The two Has* flags come from the definition, not the resolution, so they show what the robot
    /// itself declares apart from the resolved source.
    /// </summary>
    public static RobotMoneyResolutionPreview FromResolution(
        RobotMoneyResolution resolution, LiveStrategyBotDefinition definition)
    {
        return new RobotMoneyResolutionPreview(
            resolution.Status.ToString(),
            resolution.Source.ToString(),
            resolution.FromFrozen,
            resolution.UsesMoneyManagementService,
            resolution.ErrorCode,
            resolution.Error,
            HasRobotExplicitDocument(definition.CapitalConfig),
            HasRobotUnitConfig(definition),
            resolution.Config);
    }

    private static bool HasRobotExplicitDocument(IReadOnlyDictionary<string, object>? capitalConfig)
    {
        // A missing capital config means no explicit robot document, not an error.
        if (capitalConfig is null)
            return false;
        foreach (var key in capitalConfig.Keys)
        {
            // The key is matched case-insensitively by scanning every key. The dictionary's own
            // comparer is not relied on, so "MoneyManagement" and "moneymanagement" both count as
            // an explicit document.
            if (string.Equals(key, "moneyManagement", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// True when the capital mode is anything other than the default FixedValue, or the sizing unit
    /// read from the capital config is not a fixed quote amount. Only a default, fixed-cash bot counts as
    /// having no robot-level unit config.
    /// </summary>
    private static bool HasRobotUnitConfig(LiveStrategyBotDefinition definition)
        => definition.CapitalMode != CapitalMode.FixedValue
            || OrderSizingUnit.FromCapitalConfig(definition.CapitalConfig) != CapitalMode.FixedAmount;
}
