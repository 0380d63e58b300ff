using System.Text.Json;

namespace BraviVo.Core.Plugins;

public sealed record CapabilityCall(
    string PluginId,
    string Session,
    long Id,
    string Permission,
    string Operation,
    JsonElement Parameters,
    string? ActionToken,
    byte[] Body);

public sealed record CapabilityOutcome(
    string Status,        // "tamam" | "red" | "hata"
    string? Code,         // one closed <c>EKLENTI_*</c> vocabulary or a handler's own
    JsonElement? Result = null,
    byte[]? Body = null)
{
    /// <summary>A caller is served exactly once, never by silence.</summary>
    public static CapabilityOutcome Done(object? result = null, byte[]? body = null) =>
        new("tamam", null, result is null ? null : JsonSerializer.SerializeToElement(result), body);

    public static CapabilityOutcome Refuse(string code) =>
        new("red", code);

    public static CapabilityOutcome Fail(string code) =>
        new("hata", code);
}

public sealed class NullPluginAudit : IPluginAudit
{
    public void Record(string p, string perm, string op, string status, string code) { }
}

/// <summary>Decides, in order, for every call: the session, the declaration, the grant,
/// the parameter ceilings, the pressure, and only then the handler.</summary>
/// <remarks>The plugin's declaration and the grant are the whole of the test, and a refused
/// call runs nothing. A refusal never shows which of the two lied about a permission.</remarks>
public sealed class CapabilityBroker
{
    public const int MaxParameterBytes = 8 * 1024;
    private readonly IPluginRuntimeView _runtime;
    private readonly IPluginPermissionStore _permissions;
    private readonly IUserActionTokens _tokens;
    private readonly IPluginAudit _audit;
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string, ICapabilityHandler> _handlers;
    private readonly Dictionary<(string Plugin, string Permission), Queue<DateTimeOffset>> _recent = new();
    private readonly Dictionary<string, int> _concurrent = new();
    private readonly object _gate = new();

    public CapabilityBroker(
        IPluginRuntimeView runtime,
        IPluginPermissionStore permissions,
        IUserActionTokens tokens,
        IEnumerable<ICapabilityHandler> handlers,
        IPluginAudit? audit = null,
        Func<DateTimeOffset>? now = null)
    {
        _runtime = runtime;
        _permissions = permissions;
        _tokens = tokens;
        _audit = audit ?? new NullPluginAudit();
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // ToDictionary throws if two handlers claim the same permission.
        _handlers = handlers.ToDictionary(h => h.Permission, StringComparer.Ordinal);
        foreach (var permission in _handlers.Keys)
            if (!PluginPermissionCatalog.IsCapability(permission))
                throw new ArgumentException($"not a catalog permission: {permission}");
    }

    public async Task<CapabilityOutcome> HandleAsync(CapabilityCall call, CancellationToken cancellationToken)
    {
        var outcome = await RunAsync(call, cancellationToken);
        // The whole audit, success or refusal, by what it did and nothing more: its bytes
        // are never it, and a store that cannot be written changes nothing about the call.
        try { _audit.Record(call.PluginId, call.Permission, call.Operation, outcome.Status, outcome.Code ?? "OK"); }
        catch (Exception) { }
        return outcome;
    }

    /// <summary>A handler keeps state the broker never sees go away: each of them takes back
    /// what belongs to a plugin that has stopped, so a number of starts cannot grow memory.</summary>
    public void PluginStopped(string pluginId)
    {
        foreach (var handler in _handlers.Values)
            handler.PluginStopped(pluginId);
        lock (_gate)
        {
            // ToList copies the matching keys first, so removing them does not change the
            // collection being enumerated.
            foreach (var key in _recent.Keys.Where(k => k.Plugin == pluginId).ToList())
                _recent.Remove(key);
            _concurrent.Remove(pluginId);
        }
    }

    /// <summary>A permission taken back makes its handler drop what it holds for the plugin.</summary>
    public void PermissionRevoked(string pluginId, string permission)
    {
        // Only that handler is told. The plugin's rate and concurrency counters are left as they
        // are.
        if (_handlers.TryGetValue(permission, out var handler))
            handler.PluginStopped(pluginId);
    }

    private async Task<CapabilityOutcome> RunAsync(CapabilityCall call, CancellationToken cancellationToken)
    {
        var session = _runtime.ActiveSession(call.PluginId);
        // The session must match exactly under ordinal comparison. A plugin with no active session
        // is always refused.
        if (session is null || !string.Equals(session, call.Session, StringComparison.Ordinal))
            return CapabilityOutcome.Refuse("EKLENTI_OTURUM");
        // All five checks share one code, so a refusal never shows whether the declaration, the
        // grant or the handler was missing.
        if (!PluginPermissionCatalog.Specs.TryGetValue(call.Permission, out var spec)
            || !_handlers.TryGetValue(call.Permission, out var handler)
            || _runtime.DeclaredPermissions(call.PluginId) is not { } declared
            || !declared.Contains(call.Permission)
            || !_permissions.IsGranted(call.PluginId, call.Permission))
            return CapabilityOutcome.Refuse("EKLENTI_IZIN_YOK");
        var operation = spec.Find(call.Operation);
        if (operation is null) return CapabilityOutcome.Refuse("EKLENTI_ISLEM_YOK");
        // An absent (Undefined) parameter is allowed. Any other non-object kind is refused, and an
        // object is measured by the length of its raw text.
        if ((call.Parameters.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
            || (call.Parameters.ValueKind == JsonValueKind.Object && call.Parameters.GetRawText().Length > MaxParameterBytes)
            || call.Body.Length > PluginChannelLimits.MaxBody)
            return CapabilityOutcome.Refuse("EKLENTI_PARAMETRE");

        lock (_gate)
        {
            _concurrent.TryGetValue(call.PluginId, out var current);
            // At most 8 calls run at once per plugin, counted across all its permissions. Both
            // rate refusals return before the slot is taken, so nothing needs releasing.
            if (current >= 8)
                return CapabilityOutcome.Refuse("EKLENTI_HIZ_SINIRI");
            if (spec.PerMinute > 0)
            {
                var now = _now();
                if (!_recent.TryGetValue((call.PluginId, call.Permission), out var window))
                    window = _recent[(call.PluginId, call.Permission)] = new Queue<DateTimeOffset>();
                while (window.Count > 0 && now - window.Peek() >= TimeSpan.FromMinutes(1)) window.Dequeue();
                if (window.Count >= spec.PerMinute)
                    return CapabilityOutcome.Refuse("EKLENTI_HIZ_SINIRI");
                // The time is queued before the user action check and before the handler runs.
                // Calls refused for a missing token and calls whose handler fails still count
                // against the minute.
                window.Enqueue(now);
            }
            _concurrent[call.PluginId] = current + 1;
        }
        try
        {
            // The token is checked only after the slot is taken, so this refusal still goes
            // through the finally below.
            if (operation.NeedsUserAction
                && (string.IsNullOrEmpty(call.ActionToken)
                    || !_tokens.Consume(call.PluginId, call.Operation, call.ActionToken!)))
                return CapabilityOutcome.Refuse("EKLENTI_KULLANICI_EYLEMI");
            try { return await handler.HandleAsync(call, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return CapabilityOutcome.Fail("YETENEK_HATA"); }
        }
        finally
        {
            // Math.Max keeps the count from going below zero. PluginStopped may remove the entry
            // while a call is still in flight; then GetValueOrDefault gives 0, and the entry comes
            // back as 0 rather than -1.
            lock (_gate) _concurrent[call.PluginId] = Math.Max(0,
                _concurrent.GetValueOrDefault(call.PluginId) - 1);
        }
    }
}
