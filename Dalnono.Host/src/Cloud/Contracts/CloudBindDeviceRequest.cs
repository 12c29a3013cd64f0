namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// Used for bind and replace alike; metadata is optional.
/// </summary>
public sealed record CloudBindDeviceRequest(
    string DeviceFingerprint,
    string DeviceName,
    string Platform,
    string AppVersion,
    string? MetadataJson = null);
