namespace Dalnono.Host.Cloud;

/// <summary>
/// A refused or failed cloud call, carrying the cloud's own code so controllers can pass it on.
/// </summary>
public sealed class CloudApiException : Exception
{
    public CloudApiException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
