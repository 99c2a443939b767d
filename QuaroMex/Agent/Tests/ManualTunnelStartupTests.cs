/*
 * Checks EnsureAsync with a fake start mode. The setter counts its calls and switches the mode to
 * Manual so the re-read passes. It must run once from any other mode and never when the mode is
 * already Manual.
 */
using System.ServiceProcess;

namespace QuaroMex.Agent.Tests;

public sealed class ManualTunnelStartupTests
{
    [Theory]
    [InlineData(2)]
    [InlineData((int)ServiceStartMode.Disabled)]
    [InlineData((int)ServiceStartMode.Automatic)]
    [InlineData((int)ServiceStartMode.Manual)]
    public async Task EnsureAsync_setsManualWhenRequired(int initial)
    {
        var current = initial;
        var calls = 0;

        await ManualTunnelStartup.EnsureAsync(() => current, () =>
        {
            calls++;
            current = (int)ServiceStartMode.Manual;
            return Task.CompletedTask;
        });

        Assert.Equal(initial == (int)ServiceStartMode.Manual ? 0 : 1, calls);
        Assert.Equal((int)ServiceStartMode.Manual, current);
    }

    [Fact]
    public async Task EnsureAsync_failsWhenModeCannotBeRead()
    {
        // A null read must throw before the setter is reached.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ManualTunnelStartup.EnsureAsync(() => null, () => Task.CompletedTask));
    }
}
