/*
 * Issues and redeems single-use random tokens, each bound to a plugin and an operation, kept per
 * plugin in one dictionary guarded by a single lock. Mint stores each token with an expiry 120
 * seconds ahead. Consume removes a matched token on every attempt and reports success only when it
 * is unexpired and the operation matches. Drop forgets all of a plugin's tokens.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Tek kullanımlık kullanıcı eylemi simgeleri. Her simge {eklenti, eylem}
/// çiftine bağlıdır ve kısa süre geçerlidir.
/// </summary>
public sealed class PluginUserActionTokens(Func<DateTimeOffset>? now = null) : IUserActionTokens
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(120);
    public const int MaxOutstanding = 16;
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly object _gate = new();
    private readonly Dictionary<string, List<(string Token, string Operation, DateTimeOffset Until)>> _tokens =
        new(StringComparer.Ordinal);

    public string Mint(string pluginId, string operation)
    {
        // 32 random bytes give 44 base64 characters ending in one '='. Trimming it and swapping
        // '+' and '/' leaves a 43-character URL-safe token.
        var raw = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        lock (_gate)
        {
            if (!_tokens.TryGetValue(pluginId, out var list))
            {
                list = _tokens[pluginId] = [];
            }

            var now = _now();
            // Expired entries are pruned only here, when a new token is minted.
            list.RemoveAll(t => t.Until <= now);
            // Tokens are appended in mint order, so index 0 is the oldest. With 16 outstanding, a
            // 17th mint evicts the first.
            while (list.Count >= MaxOutstanding)
            {
                list.RemoveAt(0);
            }

            list.Add((raw, operation, now + Lifetime));
        }
        return raw;
    }

    public bool Consume(string pluginId, string operation, string token)
    {
        lock (_gate)
        {
            if (!_tokens.TryGetValue(pluginId, out var list))
            {
                return false;
            }

            var now = _now();
            // Bulunan simge, süresi geçmiş ya da eylemi uyuşmasa bile silinir;
            // her simge yalnız bir kez denenebilir.
            var idx = list.FindIndex(t => CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(t.Token), Encoding.ASCII.GetBytes(token)));
            if (idx < 0)
            {
                return false;
            }

            var (_, op, until) = list[idx];
            list.RemoveAt(idx);
            // The comparison is strict, so a token is already invalid at its exact expiry instant,
            // matching the prune rule in Mint.
            return until > now && string.Equals(op, operation, StringComparison.Ordinal);
        }
    }

    public void Drop(string pluginId)
    {
        lock (_gate)
        {
            _tokens.Remove(pluginId);
        }
    }

    public int Outstanding(string pluginId)
    {
        lock (_gate)
        {
            // Counts only unexpired tokens without removing the expired ones.
            return _tokens.TryGetValue(pluginId, out var list)
                ? list.Count(t => t.Until > _now())
                : 0;
        }
    }
}
