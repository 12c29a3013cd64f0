/*
 * Strategy actions are serialized polymorphically by an "actionNodeType" discriminator; a trade
 * action holds its action type, position side and an optional quantity.
 */
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "actionNodeType")]
[JsonDerivedType(typeof(TradeActionAst), "trade")]
public abstract record ActionAst;

public sealed record TradeActionAst : ActionAst
{
    public TradeActionType ActionType { get; init; }

    public PositionSide Side { get; init; }

    public decimal? Quantity { get; init; }
}
