/*
 * Builds the operator-facing status, event, decision and error strings for the live trading core,
 * in Chinese or in English. Every member is a static getter or method that reads IsChinese each
 * time it runs, so a new LanguageCode applies to the next message produced with no cache to reset.
 * Callers mostly pass values they have already turned into strings; the sizing messages format
 * decimals themselves and a few messages take integers. Alongside the text, IsNetworkError sorts
 * exceptions into network and non-network failures, and two translators turn protection-kind codes
 * and order sides into Chinese labels while passing unknown values through.
 */
namespace Dalnono.LiveTrading;

/// <summary>
/// Chinese/English message helpers, centralized here to prevent bilingual text
/// from being scattered across multiple files. <see cref="LanguageCode"/> is
/// injected by the host layer at startup, so the trading core does not depend
/// on external configuration services.
/// </summary>
public static class LiveTradingMessages
{
    /// <summary>
    /// Current language code, injected by the host layer at startup.
    /// </summary>
    public static string LanguageCode { get; set; }

    /// <summary>
    /// Only "zh", "zh-CN" and "zh-TW" match, ignoring case, so "ZH-cn" gives Chinese but "zh_CN",
    /// "zh-Hans", an empty string or a null (unset) LanguageCode all fall back to English;
    /// string.Equals returns false for null instead of throwing.
    /// </summary>
    public static bool IsChinese =>
        string.Equals(LanguageCode, "zh", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(LanguageCode, "zh-CN", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(LanguageCode, "zh-TW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// AST shadow mode is on but the bot definition did not provide a
    /// StrategyPipelineDefinition, so AstStrategy cannot be constructed.
    /// We disable shadow (no logging) but keep the primary signal path running,
    /// otherwise the bot would crash at startup.
    /// </summary>
    public static string AstShadowModeMisconfigured
    {
        // Evaluated on every read, so the language in force when the misconfiguration is reported
        // decides the text.
        get
        {
            // Both variants tell the operator the same three things: shadow is off, the primary
            // path keeps running, and the strategyDefinition field must be filled before a
            // restart.
            return IsChinese
                ? "AST shadow 模式已开启，但 bot 定义缺少 StrategyPipelineDefinition，无法构造 AstStrategy。已禁用 shadow 路径；primary（CustomDSL）继续运行。请补全 bot 的 strategyDefinition 字段后重启 bot。"
                : "AST shadow mode is enabled but the bot definition has no StrategyPipelineDefinition, so AstStrategy cannot be constructed. The shadow path is disabled; the primary (CustomDSL) path keeps running. Set the bot's strategyDefinition field and restart the bot.";
        }
    }

    /// <summary>
    /// Observation event logged when the AST shadow strategy diverges from the
    /// primary CustomDSL strategy on a given bar.
    /// </summary>
    public static string ShadowDivergence(string primarySignal, string shadowSignal,
        string? primaryReason, string? shadowReason, int barIndex)
    {
        // A null reason is printed as "?" so the message keeps a fixed key=value shape; the signal
        // strings are inserted exactly as given and are not translated, so the Chinese text can
        // contain English signal names.
        return IsChinese
            ? $"bar {barIndex} 出现 shadow divergence: primary={primarySignal}, shadow={shadowSignal}; primaryReason={primaryReason ?? "?"}, shadowReason={shadowReason ?? "?"}。未影响真实下单/平仓。"
            : $"bar {barIndex} shadow divergence: primary={primarySignal}, shadow={shadowSignal}; primaryReason={primaryReason ?? "?"}, shadowReason={shadowReason ?? "?"}. Real entry/exit unaffected.";
    }

    /// <summary>
    /// Protection activation message: account balance/position drift detected.
    /// </summary>
    public static string ProtectionDriftExceeded(string cashDrift, string positionDrift)
    {
        // The drift values arrive preformatted and are inserted verbatim; this method does no
        // rounding or sign handling, so what the operator sees is whatever the caller produced.
        return IsChinese
            ? $"机器人记录的持仓/资金与交易所实际账户不一致（资金差异={cashDrift}，持仓差异={positionDrift}），已暂停交易保护。可能原因：1) 交易所上有遗留仓位（之前交易未平仓或手动开过仓）；2) 同一账户下多个机器人交易同一币对互相干扰。建议先检查交易所账户该币对的持仓情况，平掉遗留仓位后再重新启动机器人。"
            : $"Bot records do not match exchange account. Cash drift={cashDrift}, position drift={positionDrift}. Trading paused. Possible causes: 1) Leftover position on exchange from prior trading; 2) Multiple bots trading same symbol on one account. Check exchange positions first, close any leftover, then restart.";
    }

    /// <summary>
    /// Protection cleared: account data restored but manual resume needed.
    /// </summary>
    public static string ProtectionDriftRecovered => IsChinese
        ? "账户数据已恢复正常一致。需要手动确认后才能恢复交易。"
        : "Account data is back in sync. Manual confirmation is required before trading resumes.";

    /// <summary>
    /// Trading protection manually cleared by operator.
    /// </summary>
    public static string ProtectionManuallyResumed => IsChinese
        ? "风控保护已手动解除，机器人恢复交易。"
        : "Trading protection was manually cleared, bot resumed.";

    /// <summary>
    /// Trading temporarily protected message.
    /// </summary>
    public static string ProtectionTemporarilyProtected => IsChinese
        ? "交易已暂时保护。"
        : "Trading is temporarily protected.";

    /// <summary>
    /// Startup reconciliation failed with exception message.
    /// </summary>
    public static string StartupReconcileFailed(string message)
    {
        // String concatenation turns a null message into an empty string, so a null here gives
        // just the prefix rather than an exception.
        return IsChinese
            ? "启动时校验账户数据失败：" + message
            : "Startup reconciliation failed: " + message;
    }

    /// <summary>
    /// Pipeline evaluation completed; bot remains running.
    /// </summary>
    public static string PipelineRunning => IsChinese
        ? "运行中"
        : "Running";

    /// <summary>
    /// Pipeline evaluation completed successfully for a closed candle.
    /// </summary>
    public static string PipelineKlineUpdated => IsChinese
        ? "已更新最新K线并进入策略管线。"
        : "K-line updated and pipeline evaluated.";

    /// <summary>
    /// No strategy signal produced for the current bar.
    /// </summary>
    public static string NoSignal => IsChinese
        ? "无信号"
        : "No signal";

    /// <summary>
    /// No trade action determined for the current bar.
    /// </summary>
    public static string NoTradeDecision => IsChinese
        ? "无交易动作"
        : "No trade action";

    /// <summary>
    /// Strategy signal evaluated but no actionable signal.
    /// </summary>
    public static string SignalEvaluationComplete => IsChinese
        ? "策略信号已完成评估。"
        : "Strategy signal evaluation completed.";

    /// <summary>
    /// Pending order blocks new signal execution.
    /// </summary>
    public static string PendingOrderBlocksSignal(string localOrderId, string status)
    {
        // The order id and status are shown raw; the status is not translated, so a Chinese
        // message may carry an English status word from the order store.
        return IsChinese
            ? $"订单 {localOrderId} 仍处于 {status} 状态，本次交易信号已跳过，避免重复下单。"
            : $"Order {localOrderId} is still {status}; this signal was skipped to prevent a duplicate order.";
    }

    /// <summary>
    /// Risk node message: normal.
    /// </summary>
    public static string RiskNormal => IsChinese ? "正常" : "Normal";

    /// <summary>
    /// Risk node message: blocked.
    /// </summary>
    public static string RiskBlocked => IsChinese ? "拦截" : "Blocked";

    /// <summary>
    /// Risk node decision: blocked by risk controls.
    /// </summary>
    public static string RiskBlockedDecision => IsChinese ? "风控拦截" : "Risk blocked";

    /// <summary>
    /// Risk blocked event, bilingual.
    /// </summary>
    public static string RiskBlockedEvent(string reason)
    {
        // The reason is appended after a bracketed category tag, which lets log readers filter
        // single-signal risk blocks apart from the portfolio variant below.
        return IsChinese
            ? "[风控] 拦截信号：" + reason
            : "[Risk] Signal blocked: " + reason;
    }

    /// <summary>
    /// Portfolio risk blocked event, bilingual.
    /// </summary>
    public static string PortfolioRiskBlockedEvent(string ruleName, string reason)
    {
        // The rule name comes before the reason so the operator can tell which portfolio rule
        // blocked the signal; both are concatenated as given, and a null becomes an empty string.
        return IsChinese
            ? "[组合风控] " + ruleName + " 拦截信号：" + reason
            : "[Portfolio risk] " + ruleName + " blocked signal: " + reason;
    }
    /// <summary>
    /// Filter node message: allowed.
    /// </summary>
    public static string FilterPassed => IsChinese ? "通过" : "Passed";

    /// <summary>
    /// Filter node message: not allowed.
    /// </summary>
    public static string FilterNotPassed => IsChinese ? "未通过" : "Not passed";

    /// <summary>
    /// Filter node decision: allowed to continue.
    /// </summary>
    public static string FilterAllowed => IsChinese ? "策略过滤节点已放行，允许继续判断开仓。" : "Filter node passed, continuing to entry evaluation.";

    /// <summary>
    /// Filter node decision: blocked, skipping entry.
    /// </summary>
    public static string FilterBlockedMessage => IsChinese ? "策略过滤节点未放行，跳过本次开仓。" : "Filter node blocked, skipping this entry.";

    /// <summary>
    /// Filter node decision title: blocked.
    /// </summary>
    public static string FilterBlockedDecision => IsChinese ? "过滤拦截" : "Filter blocked";

    /// <summary>
    /// Partial fill during signal reversal, bilingual message.
    /// </summary>
    public static string ReversalPartialFill(string direction, string closed, string total, string remaining, string remainingDir)
    {
        // Direction and remaining direction are inserted untranslated; in the Chinese text there
        // is no space before 信号, so the caller's direction word is joined directly to it.
        return IsChinese
            ? $"{direction}信号反转平仓只部分成交。已平 {closed} / {total}，剩余{remainingDir}仓位 {remaining}。"
            : $"{direction} signal reversal partially filled. Closed {closed} of {total}, remaining {remainingDir} {remaining}.";
    }

    /// <summary>
    /// Partial fill recovery message: reversal close was partial, remaining action.
    /// </summary>
    public static string ReversalPartialFillRemaining => IsChinese
        ? "反转平仓只部分成交，剩余仓位等待后续信号处理。"
        : "Reversal partially filled, remaining position waiting for subsequent signal.";

    /// <summary>
    /// Spot shorting blocked message.
    /// </summary>
    public static string SpotCannotShort => IsChinese
        ? "当前没有持仓，现货模式下不会直接开空。"
        : "Sell signal was ignored because spot bots cannot open short positions from a flat state.";

    /// <summary>
    /// Data repository: duplicate closed candle skipped.
    /// </summary>
    public static string DuplicateCandle(string symbol, string interval, string openTime)
    {
        // The open time is a caller-formatted string, so the time zone and format shown are set by
        // the repository that detected the duplicate.
        return IsChinese
            ? $"重复K线已忽略：{symbol} {interval} {openTime}"
            : $"Duplicate closed candle ignored: {symbol} {interval} {openTime}";
    }

    /// <summary>
    /// Data repository: out-of-order closed candle skipped.
    /// </summary>
    public static string OutOfOrderCandle(string symbol, string interval, string openTime)
    {
        // Same layout as DuplicateCandle, so duplicate and out-of-order skips for one symbol and
        // interval read alike in logs and differ only in the leading word.
        return IsChinese
            ? $"乱序K线已忽略：{symbol} {interval} {openTime}"
            : $"Out-of-order closed candle ignored: {symbol} {interval} {openTime}";
    }

    /// <summary>
    /// Data repository: candle gap detected.
    /// </summary>
    public static string CandleDataGap(string prevClose, string currentOpen)
    {
        // Shows the previous candle's close time next to the current candle's open time so the
        // operator can see the size of the gap; both are caller-formatted strings.
        return IsChinese
            ? $"检测到K线数据缺口：前收盘 {prevClose}，当前开盘 {currentOpen}"
            : $"Candle data gap detected: previous close {prevClose}, current open {currentOpen}";
    }

    /// <summary>
    /// Data repository: gap detected but active position held, candle history preserved.
    /// </summary>
    public static string DataGapActivePosition(string prevClose, string currentOpen)
    {
        // Used when a gap appears while a position is open: the wording says the candle history is
        // kept rather than reset, so the strategy still has its context for managing that
        // position.
        return IsChinese
            ? $"数据缺口期间持有活跃仓位，保留K线历史以维护策略上下文：前收盘 {prevClose}，当前开盘 {currentOpen}"
            : $"Data gap while holding active position; keeping candle history for strategy context: previous close {prevClose}, current open {currentOpen}";
    }

    /// <summary>
    /// Data repository: warmup candles do not connect to realtime anchor.
    /// </summary>
    public static string WarmupDisconnect(string lastWarmupClose, string anchorOpen)
    {
        // Compares the last warmup close with the first realtime anchor's open, the same
        // two-timestamp shape as CandleDataGap but for the warmup-to-live boundary.
        return IsChinese
            ? $"预热K线与实时锚点不连续：前收盘 {lastWarmupClose}，锚点开盘 {anchorOpen}"
            : $"Warmup candles do not connect to realtime anchor: previous close {lastWarmupClose}, anchor open {anchorOpen}";
    }

    /// <summary>
    /// Order recovery: order moved to terminal/pending status after querying broker.
    /// </summary>
    public static string OrderStatusUpdate(string localOrderId, string status)
    {
        // Short form used during order recovery; OrderStatusDetail adds the filled quantity and
        // the execution mode.
        return IsChinese
            ? $"订单 {localOrderId} 状态更新为 {status}。"
            : $"Order {localOrderId} moved to {status}.";
    }

    /// <summary>
    /// Order recovery detail message with execution mode.
    /// </summary>
    public static string OrderStatusDetail(string localOrderId, string status, string filled, string executionMode)
    {
        // The execution mode is shown in square brackets at the end, the same suffix the submit,
        // fill and reject messages use, so lines can be grouped by mode.
        return IsChinese
            ? $"订单 {localOrderId} 状态={status}，成交={filled} [{executionMode}]"
            : $"Order {localOrderId} status={status}, filled={filled} [{executionMode}]";
    }

    /// <summary>
    /// General text for a startup check that did not pass; StartupReconcileNetworkError below is
    /// the more specific text for when the cause is a connectivity failure.
    /// </summary>
    public static string StartupReconcileNotPassed => IsChinese
        ? "启动检查没通过，暂时还不能进入运行状态。"
        : "Startup check failed, bot is not ready to run.";

    /// <summary>
    /// Tells the operator to check the proxy or the network and then restart; nothing here retries
    /// on its own.
    /// </summary>
    public static string StartupReconcileNetworkError => IsChinese
        ? "网络不通，无法连接交易所。请检查代理或网络后重新启动。"
        : "Network unreachable, cannot connect to exchange. Check proxy or network and restart.";

    // ───── Error classification ─────

    public static bool IsNetworkError(Exception ex)
    {
        // ToString includes the exception type, its message, its stack trace and any inner
        // exceptions, so the keyword checks below can match text anywhere in that chain, stack
        // frames included.
        string text = ex.ToString();
        // The serialization test runs first and wins: an HttpRequestException whose text mentions
        // "JSON" returns false, because a payload that could not be parsed is not treated as a
        // connectivity problem even when it arrived over HTTP.
        if (ex is System.Text.Json.JsonException ||
            text.Contains("JSON", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("serializ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("deserializ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The type checks look only at the outer exception, so a socket error wrapped in another
        // exception type is found only through the keyword matches. Example: a SocketException
        // saying "Connection refused" has no JSON wording and returns true by type, while an
        // InvalidOperationException whose message mentions "SSL" returns true by keyword. A
        // TaskCanceledException also counts here, so a cancellation is treated as a network
        // failure too.
        return ex is System.Net.Sockets.SocketException ||
               ex is System.Net.WebSockets.WebSocketException ||
               ex is System.Net.Http.HttpRequestException ||
               ex is System.TimeoutException ||
               ex is System.Threading.Tasks.TaskCanceledException ||
               text.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("refused", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("unreachable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Generic pause text for a failed safety check; it gives no drift figures, unlike
    /// ProtectionDriftExceeded.
    /// </summary>
    public static string SafetyCheckAbnormal => IsChinese
        ? "安全校验发现账户状态不一致，机器人已暂停交易保护。"
        : "Safety check found inconsistent account state, bot paused for protection.";

    /// <summary>
    /// Only the Chinese text translates the kind; the English text keeps the raw code, so
    /// "cash_drift" appears as "Protection triggered: cash_drift, bot paused."
    /// </summary>
    public static string ProtectionPauseSummary(string protectionKind)
    {
        return IsChinese
            ? "保护触发：" + TranslateProtectionKind(protectionKind) + "，机器人已暂停。"
            : "Protection triggered: " + protectionKind + ", bot paused.";
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Cash_Drift" matches no arm and comes back
    /// unchanged. A null kind matches none of the constant arms and reaches the discard arm, where
    /// ?? turns it into "Unknown"; that fallback is English in both languages.
    /// </summary>
    public static string TranslateProtectionKind(string kind) => kind switch
    {
        "position_drift" => IsChinese ? "持仓数量不一致" : "Position mismatch",
        "cash_drift" => IsChinese ? "账户余额不一致" : "Cash mismatch",
        "cash_and_position_drift" => IsChinese ? "持仓和余额均不一致" : "Position and cash mismatch",
        "resume_required" => IsChinese ? "等待手动恢复" : "Awaiting manual resume",
        "startup_reconcile_failed" => IsChinese ? "启动校验失败" : "Startup check failed",
        "startup_network_error" => IsChinese ? "网络不通" : "Network unreachable",
        _ => kind ?? "Unknown"
    };

    /// <summary>
    /// Shows the status that made the cancel unnecessary; the id and status are concatenated as
    /// given.
    /// </summary>
    public static string CancelSkipped(string localOrderId, string status)
    {
        return IsChinese
            ? "取消订单已跳过 " + localOrderId + "：订单状态为 " + status + "。"
            : "Cancel skipped for " + localOrderId + ": order is already " + status + ".";
    }

    /// <summary>
    /// Only the Chinese text runs the side through TranslateSide; English shows it raw. Example:
    /// side "Buy", quantity "0.5" and mode X give "Buy 0.5 submitted [X]" or "提交买入 0.5 [X]".
    /// </summary>
    public static string OrderSubmit(string side, string quantity, string executionMode)
    {
        return IsChinese
            ? "提交" + TranslateSide(side) + " " + quantity + " [" + executionMode + "]"
            : $"{side} {quantity} submitted [{executionMode}]";
    }

    /// <summary>
    /// The English form has no leading verb and is just side, quantity, "@" and price; the Chinese
    /// form starts with 成交 and a translated side.
    /// </summary>
    public static string FillExecuted(string side, string quantity, string price, string executionMode)
    {
        return IsChinese
            ? "成交 " + TranslateSide(side) + " " + quantity + " @ " + price + " [" + executionMode + "]"
            : $"{side} {quantity} @ {price} [{executionMode}]";
    }

    /// <summary>
    /// Same as FillExecuted with " | " and the caller's reason appended, so tools that split on the
    /// pipe find the reason at the end.
    /// </summary>
    public static string FillExecutedWithReason(string side, string quantity, string price, string executionMode, string reason)
    {
        return IsChinese
            ? "成交 " + TranslateSide(side) + " " + quantity + " @ " + price + " [" + executionMode + "] | " + reason
            : $"{side} {quantity} @ {price} [{executionMode}] | {reason}";
    }

    /// <summary>
    /// The English text has no word for rejection and relies on the status value to convey it; the
    /// Chinese text states the rejection explicitly.
    /// </summary>
    public static string OrderRejected(string side, string quantity, string status, string executionMode)
    {
        return IsChinese
            ? "订单被拒绝 " + TranslateSide(side) + " " + quantity + "，状态=" + status + " [" + executionMode + "]"
            : $"{side} {quantity} status={status} [{executionMode}]";
    }

    /// <summary>
    /// Built by concatenation, and for the same inputs it yields the same text as
    /// OrderStatusDetail; the broker-message variant below differs only by the " | " suffix.
    /// </summary>
    public static string OrderStatusDetailWithMessage(string localOrderId, string status, string filled, string executionMode)
    {
        return IsChinese
            ? "订单 " + localOrderId + " 状态=" + status + "，成交=" + filled + " [" + executionMode + "]"
            : $"Order {localOrderId} status={status}, filled={filled} [{executionMode}]";
    }

    /// <summary>
    /// The broker's own message is appended untranslated after " | ", so the Chinese text can end
    /// in the exchange's original wording.
    /// </summary>
    public static string OrderStatusDetailWithBrokerMessage(string localOrderId, string status, string filled, string executionMode, string brokerMessage)
    {
        return IsChinese
            ? "订单 " + localOrderId + " 状态=" + status + "，成交=" + filled + " [" + executionMode + "] | " + brokerMessage
            : $"Order {localOrderId} status={status}, filled={filled} [{executionMode}] | {brokerMessage}";
    }

    /// <summary>
    /// The caller's message comes first and the drift figures follow, so any reconcile summary can
    /// be extended with drift values without changing its own wording.
    /// </summary>
    public static string ReconcileCompleted(string message, string cashDrift, string positionDrift)
    {
        return IsChinese
            ? message + " 资金差异=" + cashDrift + "，持仓差异=" + positionDrift + "。"
            : message + " Cash drift=" + cashDrift + ", position drift=" + positionDrift + ".";
    }

    /// <summary>
    /// The remaining minutes are an integer formatted by concatenation, and the expiry is a
    /// caller-formatted string shown in parentheses.
    /// </summary>
    public static string TimeStopImminent(int remainingMinutes, string expiry) => IsChinese
        ? "[时间止损] 即将到期：剩余 " + remainingMinutes + " 分钟（到期时间 " + expiry + "）"
        : "[TimeStop] Expiring soon: " + remainingMinutes + "m remaining (expires at " + expiry + ")";

    /// <summary>
    /// The deny reason comes from the structure stop-loss check and is appended as given after a
    /// bracketed tag.
    /// </summary>
    public static string PositionProtectionBlocked(string denyReason) => IsChinese
        ? "[结构止损] 入场被拦截：" + denyReason
        : "[StructureStopLoss] Entry blocked: " + denyReason;

    /// <summary>
    /// Status text for a position that did not trip stop loss, take profit or any protection rule
    /// on this evaluation.
    /// </summary>
    public static string PositionProtectionNotTriggered => IsChinese
        ? "当前持仓未触发止损、止盈或保护规则。"
        : "Position has not triggered stop loss, take profit, or protection rules.";

    /// <summary>
    /// The pipeline node labels below give the same words as RiskNormal, RiskBlocked, FilterPassed
    /// and FilterNotPassed, but as separate members, so either set can be reworded without changing
    /// the other.
    /// </summary>
    public static string PipelineNodeNormal => IsChinese ? "正常" : "Normal";

    public static string PipelineNodeTriggered => IsChinese ? "触发" : "Triggered";

    public static string PipelineNodeBlocked => IsChinese ? "拦截" : "Blocked";

    public static string PipelineNodePassed => IsChinese ? "通过" : "Passed";

    public static string PipelineNodeNotPassed => IsChinese ? "未通过" : "Not passed";

    public static string PipelineNodeCalculated => IsChinese ? "已计算" : "Calculated";

    public static string DecisionRiskClose => IsChinese ? "风控平仓" : "Risk close";

    /// <summary>
    /// The Waiting and Holding messages explain why a signal produced no order given the current
    /// position: no edge, nothing to exit, or an entry that would duplicate an open position.
    /// </summary>
    public static string WaitingFlatNoEdge => IsChinese
        ? "当前没有明确入场优势，继续等待。"
        : "No clear entry edge, waiting.";

    public static string WaitingFlatNoPosition => IsChinese
        ? "当前没有持仓，这次退出信号不需要执行。"
        : "No position to close, exit signal skipped.";

    public static string HoldingLongNoDuplicate => IsChinese
        ? "已经持有多单，先不重复开仓。"
        : "Already holding long, skip duplicate entry.";

    public static string HoldingShortNoDuplicate => IsChinese
        ? "已经持有空单，先不重复开仓。"
        : "Already holding short, skip duplicate entry.";

    /// <summary>
    /// Counterparts for close signals that arrive when the matching side has no open position.
    /// </summary>
    public static string CloseLongWithoutPosition => IsChinese
        ? "当前没有多单，这次平仓信号先忽略。"
        : "No long position to close, signal skipped.";

    public static string CloseShortWithoutPosition => IsChinese
        ? "当前没有空单，这次平仓信号先忽略。"
        : "No short position to close, signal skipped.";

    public static string StructureStopLossNotReady => IsChinese
        ? "结构止损条件还不完整，这次先不进场。"
        : "Structure stop loss conditions not ready, skipping entry.";

    /// <summary>
    /// The risk-limit messages below each name one distinct blocking reason: a generic limit, the
    /// daily loss cap, drawdown, position count and the consecutive-loss cooldown.
    /// </summary>
    public static string RiskLimitReached => IsChinese
        ? "风险限制触发，这次不开仓。"
        : "Risk limit reached, skipping entry.";

    public static string DailyLossLimitReached => IsChinese
        ? "已达到今日风险上限，暂停开仓。"
        : "Daily loss limit reached, pausing new entries.";

    public static string MaxDrawdownReached => IsChinese
        ? "当前回撤过大，先暂停新开仓。"
        : "Drawdown too large, pausing new entries.";

    public static string MaxPositionsReached => IsChinese
        ? "当前持仓数量已到上限，先不再加新仓。"
        : "Max positions reached, no new entries.";

    public static string ConsecutiveLossesCooldownReached => IsChinese
        ? "连续亏损达到上限，进入冷却期，暂停开仓。"
        : "Consecutive losses limit reached, cooling down before new entries.";

    /// <summary>
    /// Worded as a skipped entry or add-on only, which tells the operator that exits are not
    /// covered by this message.
    /// </summary>
    public static string RealTradingDisabled => IsChinese
        ? "实盘交易已被全局禁用，本次开仓/加仓不执行。"
        : "Real trading is globally disabled; entry/add-on order skipped.";

    /// <summary>
    /// Unlike the skip messages above, this one says the bot has entered the error state rather
    /// than only skipping one order.
    /// </summary>
    public static string DerivativeTradingDisabled => IsChinese
        ? "衍生品交易未开启，机器人已进入错误状态。"
        : "Derivative trading is disabled; bot has entered the error state.";

    /// <summary>
    /// The fill messages below describe what a fill did to the position: open long, open short,
    /// add, reduce, exit by buy, exit by sell, or a generic update.
    /// </summary>
    public static string FillEnterLong => IsChinese
        ? "条件满足，已执行开多。"
        : "Entry conditions met, opened long.";

    public static string FillEnterShort => IsChinese
        ? "条件满足，已执行开空。"
        : "Entry conditions met, opened short.";

    public static string FillAddPosition => IsChinese
        ? "条件延续，已执行加仓。"
        : "Conditions continue, added to position.";

    public static string FillReducePosition => IsChinese
        ? "收到减仓信号，已执行减仓。"
        : "Reduce signal received, reduced position.";

    public static string FillExitBuy => IsChinese
        ? "收到退出信号，已执行买入平仓。"
        : "Exit signal received, closed with buy.";

    public static string FillExitSell => IsChinese
        ? "收到退出信号，已执行卖出平仓。"
        : "Exit signal received, closed with sell.";

    public static string FillExecutedGeneric => IsChinese
        ? "订单成交，持仓已更新。"
        : "Order filled, position updated.";

    /// <summary>
    /// The behavior messages name which exit rule closed the position: stop loss, trailing stop,
    /// take profit, time stop or a general exit condition.
    /// </summary>
    public static string BehaviorStopLoss => IsChinese
        ? "达到止损条件，执行平仓。"
        : "Stop loss triggered, closing position.";

    public static string BehaviorTrailingStop => IsChinese
        ? "追踪止损条件成立，执行平仓。"
        : "Trailing stop triggered, closing position.";

    public static string BehaviorTakeProfit => IsChinese
        ? "达到止盈条件，执行平仓。"
        : "Take profit triggered, closing position.";

    public static string BehaviorTimeStop => IsChinese
        ? "持仓时间达到上限，执行平仓。"
        : "Time stop reached, closing position.";

    public static string BehaviorClose => IsChinese
        ? "退出条件成立，执行平仓。"
        : "Exit condition met, closing position.";

    /// <summary>
    /// Differs from ProtectionManuallyResumed in that it names risk restrictions being lifted
    /// rather than an operator clearing protection.
    /// </summary>
    public static string ProtectionResumedBehavior => IsChinese
        ? "风险限制已经解除，机器人恢复运行。"
        : "Risk restrictions lifted, bot resumed.";

    /// <summary>
    /// The "0.##" format shows at most two decimals and drops trailing zeros, so 100 prints "100",
    /// 12.5 prints "12.5" and 12.3456 prints "12.35"; interpolation uses the current culture, so
    /// the decimal separator can be a comma.
    /// </summary>
    public static string PositionSizingFixedAmount(decimal amount)
    {
        return IsChinese
            ? $"建议下单金额 {amount:0.##}。"
            : $"Suggested order amount {amount:0.##}.";
    }

    /// <summary>
    /// The amount is formatted here, while the quantity arrives as a caller-formatted string and
    /// keeps whatever precision the caller chose.
    /// </summary>
    public static string PositionSizingFixedAmountWithQuantity(decimal amount, string quantity)
    {
        return IsChinese
            ? $"建议下单金额 {amount:0.##}，约 {quantity} 数量。"
            : $"Suggested order amount {amount:0.##}, ~{quantity} quantity.";
    }

    /// <summary>
    /// The percent is printed as given with "%" appended, so 5 prints "5%" and 0.05 prints "0.05%";
    /// the caller must pass it on a 0-100 scale to read correctly.
    /// </summary>
    public static string PositionSizingBalancePercent(decimal percent, decimal amount)
    {
        return IsChinese
            ? $"按权益 {percent:0.##}% 计算下单金额 {amount:0.##}。"
            : $"Order amount {amount:0.##} calculated at {percent:0.##}% of equity.";
    }

    /// <summary>
    /// Both values use the same two-decimal format, and the USDT unit is fixed in the text whatever
    /// the symbol's quote asset is.
    /// </summary>
    public static string PositionSizingNotionalCeilingExceeded(decimal notional, decimal ceiling)
    {
        return IsChinese
            ? $"订单名义价值 {notional:0.##} USDT 超过业务上限 {ceiling:0.##} USDT，已拦截下单。"
            : $"Order notional {notional:0.##} USDT exceeds business ceiling {ceiling:0.##} USDT; order blocked.";
    }

    /// <summary>
    /// Declared as a method rather than a property, but like the properties it reads IsChinese on
    /// each call.
    /// </summary>
    public static string OrderSizingUnitRequired() => IsChinese
        ? "下单数量单位未声明，请选择按 USDT 金额、按币数量或按账户百分比。"
        : "Order quantity unit is not declared. Choose USDT notional, base quantity, or equity percent before launching this bot.";

    /// <summary>
    /// Only the exact strings "Buy" and "Sell" are translated; "BUY", "buy" or any other side is
    /// returned unchanged, and the English branch returns the same two words.
    /// </summary>
    private static string TranslateSide(string side) => side switch
    {
        "Buy" => IsChinese ? "买入" : "Buy",
        "Sell" => IsChinese ? "卖出" : "Sell",
        _ => side
    };

    /// <summary>
    /// Both times are whole seconds, and the message is meant to be issued before the cancel
    /// request is sent.
    /// </summary>
    public static string OrderTimeoutAutoCancel(string orderId, int ageSeconds, int timeoutSeconds) => IsChinese
        ? $"订单 {orderId} 已存在 {ageSeconds}s 超过 {timeoutSeconds}s 超时，自动撤单。"
        : $"Order {orderId} age {ageSeconds}s exceeds {timeoutSeconds}s timeout; auto-cancelling.";

    /// <summary>
    /// Tells the operator the cancel will be tried again on the next refresh; this method only
    /// produces the text.
    /// </summary>
    public static string OrderTimeoutCancelFailed(string orderId) => IsChinese
        ? "订单 " + orderId + " 自动撤单失败，将在下次轮询重试。"
        : "Auto-cancel of order " + orderId + " failed; will retry on next refresh.";

    /// <summary>
    /// Reports that the cancel-rejection cooldown has run out, so a new cancel attempt for this
    /// order is allowed.
    /// </summary>
    public static string CancelRejectedRetryAvailable(string orderId) => IsChinese
        ? "订单 " + orderId + " 撤单被拒已过冷却期，可重新撤单。"
        : "Cancel was rejected for order " + orderId + "; retry available after cooldown.";

    /// <summary>
    /// The idempotency key is shown so the blocked attempt can be matched to the order that already
    /// holds that key.
    /// </summary>
    public static string DuplicateOrderBlocked(string key) => IsChinese
        ? "重复订单已拦截：幂等键 " + key
        : "Duplicate order blocked by idempotency key: " + key;

    // ───── Order timeout resolution messages ─────

    public static string OrderTimeoutResolvedFilled(string orderId, string status, string filledQty) => IsChinese
        ? $"超时订单 {orderId}：交易所已 {status}，成交 {filledQty}。接受成交，不重试。"
        : $"Timeout order {orderId}: exchange reports {status} with fill qty={filledQty}. Accepting fill, NOT retrying.";

    /// <summary>
    /// The outcome in which the exchange still shows the timed-out order as open: it is tracked
    /// until it fills or is auto-cancelled instead of being resent.
    /// </summary>
    public static string OrderTimeoutResolvedOpen(string orderId, string status) => IsChinese
        ? $"超时订单 {orderId}：交易所状态 {status}，订单仍在挂单。录入追踪，等待成交或撤单。"
        : $"Timeout order {orderId}: exchange reports '{status}', order still open. Tracking for fill or auto-cancel.";

    /// <summary>
    /// The outcome in which the exchange reports the order as no longer live, so a resubmission
    /// cannot create a second live order.
    /// </summary>
    public static string OrderTimeoutResolvedSafeRetry(string orderId, string status) => IsChinese
        ? $"超时订单 {orderId}：交易所状态 {status}，订单已失效。安全重试。"
        : $"Timeout order {orderId}: exchange reports '{status}', order is dead. Safe to retry.";

    /// <summary>
    /// The English text says the status is unknown after a network failure; in this case protection
    /// is engaged instead of guessing between filled and not filled.
    /// </summary>
    public static string OrderTimeoutUncertain(string orderId) => IsChinese
        ? "超时订单 " + orderId + "：无法确认交易所状态。交易保护已启用，需人工介入。"
        : "Timeout order " + orderId + ": exchange status unknown after network failure. Protection engaged; manual review required.";

    /// <summary>
    /// Includes the last error text so the operator can see why every status query failed before
    /// protection was engaged.
    /// </summary>
    public static string OrderTimeoutUnresolved(string orderId, string errorMessage) => IsChinese
        ? $"超时订单 {orderId}：所有状态查询均失败 ({errorMessage})。交易保护已启用。"
        : $"Timeout order {orderId}: all status queries failed ({errorMessage}). Protection engaged.";

    // ───── Exchange error messages ─────

    public static string ExchangeTransientRetrying(string code, string msg, int attempt) => IsChinese
        ? $"交易所返回暂态错误 code={code}：{msg}。第 {attempt} 次重试..."
        : $"Exchange transient error code={code}: {msg}. Retry attempt {attempt}...";

    /// <summary>
    /// Reports how many retries were used before giving up on a transient code; the attempt count
    /// comes from the caller.
    /// </summary>
    public static string ExchangeTransientExhausted(string code, int attempts) => IsChinese
        ? $"交易所暂态错误 code={code} 经 {attempts} 次重试仍未恢复。终止操作。"
        : $"Exchange transient error code={code} not recovered after {attempts} retries. Aborting.";

    /// <summary>
    /// A terminal code halts trading and needs manual review, unlike the transient codes above,
    /// which are retried.
    /// </summary>
    public static string ExchangeTerminalError(string code, string msg) => IsChinese
        ? $"交易所返回终端错误 code={code}：{msg}。停止交易，需人工介入。"
        : $"Exchange terminal error code={code}: {msg}. Trading halted; manual review required.";

    /// <summary>
    /// For codes that require existing orders to be cancelled before a retry is accepted.
    /// </summary>
    public static string ExchangeNeedsCancelFirst(string code, string msg) => IsChinese
        ? $"交易所错误 code={code}：{msg}。需先撤单后重试。"
        : $"Exchange error code={code}: {msg}. Must cancel existing orders before retrying.";

    /// <summary>
    /// An order-not-found code is reported as safe to retry, the same conclusion as
    /// OrderTimeoutResolvedSafeRetry.
    /// </summary>
    public static string ExchangeOrderNotFound(string code, string orderId) => IsChinese
        ? $"交易所返回 code={code}：订单 {orderId} 不存在。按安全重试处理。"
        : $"Exchange code={code}: order {orderId} not found. Treating as safe to retry.";

    /// <summary>
    /// The count is consecutive failures for one pending order, so the caller resets it after a
    /// successful query.
    /// </summary>
    public static string OrderStoreRecoveryFailed(string orderId, int consecutiveFailures) => IsChinese
        ? $"待决订单 {orderId} 状态查询第 {consecutiveFailures} 次连续失败。"
        : $"Pending order {orderId} status query failed {consecutiveFailures} consecutive times.";

    /// <summary>
    /// A failed fill query is reported as a warning that fee data may be incomplete, not as a halt;
    /// the endpoint and reason are shown as given.
    /// </summary>
    public static string TradeFillQueryFailed(string endpoint, string reason) => IsChinese
        ? $"成交记录查询 {endpoint} 失败：{reason}。费用数据可能不完整。"
        : $"Trade fill query {endpoint} failed: {reason}. Fee data may be incomplete.";
}
