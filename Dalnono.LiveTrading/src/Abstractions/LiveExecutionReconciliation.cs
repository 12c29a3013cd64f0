/*
 * Carries a bot's locally tracked cash and position for one symbol into reconciliation, and the
 * result pairing those local figures with the exchange's.
 */
namespace Dalnono.LiveTrading.Abstractions;

public sealed record LiveExecutionReconciliationRequest(
    string BotId,
    string CredentialId,
    string Exchange,
    string MarketType,
    string Symbol,
    decimal LocalCash,
    decimal LocalPositionQuantity,
    decimal LocalPositionAveragePrice);

/// <summary>
/// The exchange figures are nullable, so a result can carry only local values plus a Message.
/// </summary>
public sealed record LiveExecutionReconciliation(
    string ExecutionMode,
    DateTimeOffset ReconciledAt,
    string BaseAsset,
    string QuoteAsset,
    decimal LocalCash,
    decimal LocalPositionQuantity,
    decimal LocalPositionAveragePrice,
    decimal? ExchangeCash,
    decimal? ExchangePositionQuantity,
    string Message);
