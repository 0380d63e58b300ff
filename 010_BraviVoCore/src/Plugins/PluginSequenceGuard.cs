/*
 * Accepts only sequence numbers above zero and above the previous one; gaps are allowed and
 * repeats rejected.
 */
namespace BraviVo.Core.Plugins;

/// <summary>Gelen çerçevelerin sırası artan olmalı.</summary>
public sealed class PluginSequenceGuard
{
    private long _last;

    public bool Accept(long seq)
    {
        if (seq <= _last) return false;
        _last = seq;
        return true;
    }
}
