/*
 * Immutable record holding a version string, a GameSha string and a directory.
 */
namespace Ralbetix.Loader.Core;

public sealed record BridgePackState(string Version, string GameSha, string Directory);
