/*
 * Generic envelope for a cloud API reply: success flag, code, message and optional typed payload.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed class CloudApiResult<T>
{
    public bool Success { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public T? Data { get; set; }
}
