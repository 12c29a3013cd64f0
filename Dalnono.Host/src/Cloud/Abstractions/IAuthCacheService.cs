/*
 * Declares a store for one cached authentication record: read it (null when none is held),
 * overwrite it, or clear it.
 */
using Dalnono.Host.Cloud.Contracts;

namespace Dalnono.Host.Cloud.Abstractions;

public interface IAuthCacheService
{
    ValueTask<AuthCacheRecord?> GetAsync(CancellationToken cancellationToken = default);

    ValueTask SaveAsync(AuthCacheRecord record, CancellationToken cancellationToken = default);

    ValueTask ClearAsync(CancellationToken cancellationToken = default);
}
