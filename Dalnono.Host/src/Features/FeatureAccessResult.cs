using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Features;

/// <summary>
/// 功能门禁检查结果。
/// </summary>
/// <param name="Allowed">是否允许访问该功能。</param>
/// <param name="Gate">被检查的功能门。</param>
/// <param name="Code">拒绝原因的代码标识，允许时为 "ok"。</param>
/// <param name="Message">拒绝原因的描述信息。</param>
/// <param name="Authorization">当前云端授权快照，便于调用方进一步诊断。</param>
public sealed record FeatureAccessResult(
    bool Allowed,
    FeatureGate Gate,
    string Code,
    string Message,
    CloudAuthorizationSnapshot Authorization);
