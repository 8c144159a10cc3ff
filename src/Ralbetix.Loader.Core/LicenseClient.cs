/*
 * Immutable records for a license's terms, paired with the server's current time in a status
 * reply.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Ralbetix.Loader.Core;

public sealed record LicenseInfo(
    string Status,
    long? ExpiresAt,
    bool RequireTpm,
    bool Bound,
    string Device,
    string Provider);

public sealed record LicenseStatus(LicenseInfo License, long ServerNow);
