using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.LiveTrading.Connectivity;

/// <summary>
/// 交易所出站连通性预检器 — Start Bot 前对选中的交易所做只读 REST 探测，
/// 确保交易所在 Dashboard/Runtime 主机网络下可达，缺少 credential 或出口 IP
/// 不在白名单时给出明确诊断。
/// </summary>
public interface IExchangeConnectivityChecker
{
    /// <summary>
    /// 对选中的机器人需要访问的交易所做只读连通性探测（兼容旧签名，默认尊重缓存）。
    /// </summary>
    /// <param name="bots">待检测的启动请求；同交易所会去重探测。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>每个交易所一条诊断结果。</returns>
    Task<IReadOnlyList<ConnectivityCheckResult>> CheckAsync(
        IEnumerable<BotLaunchRequest> bots,
        CancellationToken ct);

    /// <summary>
    /// 对选中的机器人需要访问的交易所做只读连通性探测（带强制刷新开关）。
    /// </summary>
    /// <param name="bots">待检测的启动请求；同交易所会去重探测。</param>
    /// <param name="forceRefresh">为 true 时绕过缓存强制重新探测并刷新缓存（Revalidate）。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>每个交易所一条诊断结果。</returns>
    Task<IReadOnlyList<ConnectivityCheckResult>> CheckAsync(
        IEnumerable<BotLaunchRequest> bots,
        bool forceRefresh,
        CancellationToken ct);
}
