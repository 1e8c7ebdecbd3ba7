using System.Collections.Concurrent;

namespace Dravidor.Gib;

/// <summary>
/// Process-wide cache for e-Belge bearer tokens, keyed on username + customer id. Entries are
/// treated as missing once their expiry time has passed.
/// </summary>
public sealed class EBelgeTokenCache
{
    /// <summary>The singleton instance shared across the whole process.</summary>
    public static EBelgeTokenCache Shared { get; } = new();

    /// <summary>
    /// Concurrent dictionary because Shared is used by every caller in the process.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> _tokens = new();

    /// <summary>Returns the cached token for the supplied key, or <c>null</c> if missing or expired.</summary>
    public string? Get(string key, DateTimeOffset now)
    {
        // An entry whose expiry equals now counts as expired, so a token is never handed out at
        // the instant it lapses. Expired entries stay in the dictionary until overwritten or
        // forgotten.
        if (_tokens.TryGetValue(key, out var entry) && entry.Expires > now)
        {
            return entry.Token;
        }
        return null;
    }

    /// <summary>Caches the supplied token.</summary>
    public void Set(string key, string token, DateTimeOffset expiresAt)
    {
        // Overwrites any existing entry for the key, so the last writer wins when two callers
        // refresh the same token concurrently.
        _tokens[key] = (token, expiresAt);
    }

    /// <summary>Removes the cached entry for the supplied key.</summary>
    public void Forget(string key) => _tokens.TryRemove(key, out _);

    /// <summary>Removes the cached entry for the credentials in the supplied object.</summary>
    public void Forget(EBelgeCredentials credentials) => Forget(KeyOf(credentials));

    /// <summary>Builds the cache key.</summary>
    public static string KeyOf(EBelgeCredentials credentials) => $"{credentials.Username}|{credentials.CustomerId}";
}
