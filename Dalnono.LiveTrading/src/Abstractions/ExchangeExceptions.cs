/*
 * Models exchange errors as one exception type that carries a category plus the exchange's own
 * error code and message. Four sealed subclasses each fix the category, so a caller can branch on
 * the exception type or on Category alone. The base derives from InvalidOperationException, so any
 * existing catch of that type also catches every exchange error here. Each type offers a plain
 * constructor and one that wraps an inner exception, and both paths set the same three properties.
 */
namespace Dalnono.LiveTrading.Abstractions;

/// <summary>
/// Classified exchange exception base.
/// Subclasses narrow by category; shared fields expose the exchange's error code and message.
/// </summary>
public class ExchangeException : InvalidOperationException
{
    /// <summary>
    /// Set once at construction. For the subclasses it always matches the type: an
    /// ExchangeTransientException, for example, always reports TransientRetryable.
    /// </summary>
    public ExchangeErrorCategory Category { get; }
    /// <summary>
    /// Both properties are nullable, so an error raised without an exchange response can still be
    /// classified. Message stays separate from ExchangeErrorMessage.
    /// </summary>
    public string? ExchangeErrorCode { get; }
    public string? ExchangeErrorMessage { get; }

    public ExchangeException(
        ExchangeErrorCategory category,
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message)
        : base(message)
    {
        Category = category;
        ExchangeErrorCode = exchangeErrorCode;
        ExchangeErrorMessage = exchangeErrorMessage;
    }

    /// <summary>
    /// Same as the four-argument form but keeps the underlying exception. The assignments are
    /// repeated rather than chained, so both constructors must be kept in step when a property is
    /// added.
    /// </summary>
    public ExchangeException(
        ExchangeErrorCategory category,
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message,
        Exception innerException)
        : base(message, innerException)
    {
        Category = category;
        ExchangeErrorCode = exchangeErrorCode;
        ExchangeErrorMessage = exchangeErrorMessage;
    }
}

/// <summary>
/// Fixes the category to TransientRetryable, so callers pass only the exchange code, the exchange
/// message and the text.
/// </summary>
public sealed class ExchangeTransientException : ExchangeException
{
    public ExchangeTransientException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message)
        : base(ExchangeErrorCategory.TransientRetryable, exchangeErrorCode, exchangeErrorMessage, message)
    {
    }

    public ExchangeTransientException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message,
        Exception innerException)
        : base(ExchangeErrorCategory.TransientRetryable, exchangeErrorCode, exchangeErrorMessage, message, innerException)
    {
    }
}

/// <summary>
/// Fixes the category to Terminal.
/// </summary>
public sealed class ExchangeFatalException : ExchangeException
{
    public ExchangeFatalException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message)
        : base(ExchangeErrorCategory.Terminal, exchangeErrorCode, exchangeErrorMessage, message)
    {
    }

    public ExchangeFatalException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message,
        Exception innerException)
        : base(ExchangeErrorCategory.Terminal, exchangeErrorCode, exchangeErrorMessage, message, innerException)
    {
    }
}

/// <summary>
/// Fixes the category to NeedsStatusQuery.
/// </summary>
public sealed class ExchangeNeedsStatusQueryException : ExchangeException
{
    public ExchangeNeedsStatusQueryException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message)
        : base(ExchangeErrorCategory.NeedsStatusQuery, exchangeErrorCode, exchangeErrorMessage, message)
    {
    }

    public ExchangeNeedsStatusQueryException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message,
        Exception innerException)
        : base(ExchangeErrorCategory.NeedsStatusQuery, exchangeErrorCode, exchangeErrorMessage, message, innerException)
    {
    }
}

/// <summary>
/// Fixes the category to OrderNotFound.
/// </summary>
public sealed class ExchangeOrderNotFoundException : ExchangeException
{
    public ExchangeOrderNotFoundException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message)
        : base(ExchangeErrorCategory.OrderNotFound, exchangeErrorCode, exchangeErrorMessage, message)
    {
    }

    public ExchangeOrderNotFoundException(
        string? exchangeErrorCode,
        string? exchangeErrorMessage,
        string message,
        Exception innerException)
        : base(ExchangeErrorCategory.OrderNotFound, exchangeErrorCode, exchangeErrorMessage, message, innerException)
    {
    }
}
