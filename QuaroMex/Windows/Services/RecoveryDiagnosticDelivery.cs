/*
 * Runs persist and then acknowledge for one event at a time. An overlapping call returns false
 * instead of waiting.
 */
using System.Threading.Tasks;

namespace QuaroMex.Windows.Services;

/// <summary>Доставка диагностического события с дедупликацией сохранения.</summary>
internal sealed class RecoveryDiagnosticDelivery
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private string? _persistedId;

    internal async Task<bool> RunAsync(string id, Func<Task> persist, Func<Task> acknowledge)
    {
        if (!await _lock.WaitAsync(0)) return false;
        try
        {
            // The id is stored only after persist succeeds, so retrying after a failed acknowledge
            // skips persisting again.
            if (_persistedId != id) { await persist(); _persistedId = id; }
            await acknowledge();
            return true;
        }
        finally { _lock.Release(); }
    }
}
