namespace Dalnono.Host.Cloud.Contracts;

/// <summary>
/// The binding state of one device for the signed-in account. The callers read some fields under a
/// second name (Status, CurrentDeviceFingerprint, CurrentDeviceName, LastActiveAtUtc); those are
/// aliases of the same values.
/// </summary>
public sealed record CloudCurrentDeviceBindingStatusDto(
    string DeviceFingerprint,
    string? DeviceName,
    string DeviceStatus,
    int IsBoundToCurrentAccount,
    int IsCurrentDeviceBound,
    string? BoundDeviceName,
    DateTimeOffset? BoundAtUtc,
    DateTimeOffset? LastSeenAtUtc)
{
    /// <summary>
    /// bound_current, bound_other or unbound.
    /// </summary>
    public string Status => DeviceStatus;

    public string CurrentDeviceFingerprint => DeviceFingerprint;

    public string? CurrentDeviceName => DeviceName;

    public DateTimeOffset? LastActiveAtUtc => LastSeenAtUtc;

    public int MaxDeviceCount { get; init; } = 1;

    /// <summary>
    /// Defaults to the current device's own binding when the reply carries no count.
    /// </summary>
    public int BoundDeviceCount { get; init; } = IsCurrentDeviceBound;
}
