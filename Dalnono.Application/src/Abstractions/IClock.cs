/*
 * Gives callers the current UTC time through an injectable interface.
 */
using System;

namespace Dalnono.Application.Abstractions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
