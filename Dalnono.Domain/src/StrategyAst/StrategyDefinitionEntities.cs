/*
 * Two enums written as strings: the evaluator mode (CustomDsl or Ast) and the trade action (Open
 * or Close), each with alias names that share those values.
 */
using System.Text.Json.Serialization;

namespace Dalnono.Domain.StrategyAst;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StrategyEvaluatorMode
{
    CustomDsl = 0,
    Ast = 1,
    Legacy = CustomDsl,
    LegacyCustomDslV1 = CustomDsl,
    LegacyStrategyRuntime = CustomDsl,
    AstExecutor = Ast,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TradeActionType
{
    Open = 0,
    Close = 1,
    Enter = Open,
    OpenPosition = Open,
    Exit = Close,
}
