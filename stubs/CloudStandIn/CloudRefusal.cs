// A plain stand-in for the cloud sign-in/membership/device/strategy-sync service.
namespace Dalnono.Stubs.CloudStandIn;

/// <summary>
/// Thrown by the store for every refused call; Program turns it into the {success:false, code, message}
/// envelope, so no error reply goes out without a code.
/// </summary>
internal sealed class CloudRefusal(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string Code { get; } = code;
}
