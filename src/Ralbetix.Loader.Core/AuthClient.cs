/*
 * Immutable records for a user account, a login's token and expiry, and bootstrap username and
 * password.
 */
namespace Ralbetix.Loader.Core;

public sealed record User(string Id, string Username, string Role, bool Enabled, long? ExpiresAt);

public sealed record LoginResult(User User, string Token, long ExpiresAt);

public sealed record BootstrapLogin(string Username, string Password);
