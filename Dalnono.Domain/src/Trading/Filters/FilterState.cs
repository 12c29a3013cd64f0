/*
 * Lists three filter states; Allow is zero, so it is the default.
 */
namespace Dalnono.Domain.Trading.Filters;

public enum FilterState
{
    Allow,
    Block,
    Cooldown
}
