namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// 雙向 Bracket 子單請求(<see cref="LiveOrderType.BracketExit"/> 專用):
/// 一組停損 + 一組停利。Adapter 應一併下兩張子單(或用券商支援的 OCO/Bracket 語法),
/// 確保「成交其中一檔即撤銷另一檔」由 broker 端執行,引擎端不必介入。
/// StopLossLimitPrice 與 TakeProfitLimitPrice 為 Limit 執行價;若為 null 則退為該檔的觸發價當 Limit 價。
/// </summary>
public sealed record BracketOrderRequest(
    decimal StopLossPrice,
    decimal? StopLossLimitPrice,
    decimal TakeProfitPrice,
    decimal? TakeProfitLimitPrice);
