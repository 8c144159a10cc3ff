using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralbetix.Loader.Core;

/// <summary>
/// Record equality: two states match only when version, hash and directory are equal.
/// </summary>
public sealed record BridgePackState(string Version, string GameSha, string Directory);
