/*
 * Names the device to unbind by its fingerprint.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudUnbindDeviceRequest(string DeviceFingerprint);
