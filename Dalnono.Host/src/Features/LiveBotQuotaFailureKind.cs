/*
 * Kinds of live bot quota failure; None is 0, the enum's default value.
 */
namespace Dalnono.Host.Features;

public enum LiveBotQuotaFailureKind
{
    None = 0,
    MaxRunningBots = 1,
    MaxRunningExchanges = 2
}
