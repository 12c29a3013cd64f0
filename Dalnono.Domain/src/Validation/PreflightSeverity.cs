/*
 * Severities run from Info (0) to Error (2), so they can be compared numerically.
 */
namespace Dalnono.Domain.Validation;

public enum PreflightSeverity
{
    Info,
    Warning,
    Error
}
