/*
 * Exposes a cash amount as a decimal for portfolio use.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface IPortfolioCashSource
{
    decimal Cash { get; }
}
