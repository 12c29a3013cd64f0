/*
 * Immutable record pairing two string-keyed URL maps, one for uploads, one for reads.
 */
using System.Collections.Generic;

namespace Dalnono.Host.Cloud.Contracts;

public sealed record CloudAvatarUploadUrlsDto(
    IReadOnlyDictionary<string, string> UploadUrls,
    IReadOnlyDictionary<string, string> ReadUrls
);
