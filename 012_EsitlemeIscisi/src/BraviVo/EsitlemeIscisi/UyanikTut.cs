/*
 * Keeps the system from sleeping while an instance is alive: the constructor requests continuous
 * system-required state, and Dispose resets the state to continuous alone.
 */
using System.Runtime.InteropServices;

namespace BraviVo.EsitlemeIscisi;

/// <summary>Eşitleme sürerken bilgisayarın uykuya geçmesini engeller; kuran iş parçacığında bırakılmalıdır.</summary>
public sealed class UyanikTut : IDisposable
{
    private const uint EsContinuous = 0x8000_0000, EsSystemRequired = 0x1;

    public UyanikTut() => SetThreadExecutionState(EsContinuous | EsSystemRequired);

    public void Dispose() => SetThreadExecutionState(EsContinuous);

    [DllImport("kernel32")]
    private static extern uint SetThreadExecutionState(uint durum);
}
