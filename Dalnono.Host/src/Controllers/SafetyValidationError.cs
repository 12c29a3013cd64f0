namespace Dalnono.Host.Controllers;

/// <summary>
/// Why a launch or save was refused by a safety or credential check; the code goes to the client
/// as-is.
/// </summary>
public sealed record SafetyValidationError(string Code, string Message);
