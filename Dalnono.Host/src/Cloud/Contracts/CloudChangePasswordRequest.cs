/*
 * The current and new passwords for a cloud password change.
 */
namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudChangePasswordRequest(string CurrentPassword, string NewPassword);
