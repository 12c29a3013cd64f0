/*
 * Exchange environments, numbered from 1, so zero names no member.
 */
namespace Dalnono.LiveTrading.Abstractions;

public enum ExchangeEnvironment
{
    Live = 1,
    Testnet = 2,
    Demo = 3
}
