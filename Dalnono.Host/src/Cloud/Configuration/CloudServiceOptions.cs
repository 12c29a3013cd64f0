namespace Dalnono.Host.Cloud.Configuration;

/// <summary>
/// The "CloudServices" section: where the cloud account service lives and how long a cached
/// authorization or device binding is trusted.
/// </summary>
public sealed class CloudServiceOptions
{
    /// <summary>
    /// Absolute URL of the cloud service; the typed clients fail to build without it.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    public int RequestTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// How long a cached authorization stays usable after the last successful check while the
    /// cloud cannot be reached.
    /// </summary>
    public int AuthorizationGraceMinutes { get; set; } = 30;

    public TimeSpan DeviceBindingCacheTtl { get; set; } = TimeSpan.FromMinutes(5);
}
