// src/Dalnono.Host/DTO/BacktestResultDto.cs
// 回测结果数据传输对象

namespace Dalnono.Host.DTO;

/// <summary>
/// 回测结果（API 响应）
/// </summary>
public class BacktestResultDto
{
}
