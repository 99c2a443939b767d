/*
 * Tests the recovery delivery gate, namely one persist per id, retry after a failed persist and
 * refusal of overlapping calls, and tests that AtomicEncryptedFile replaces a file in place.
 */
using QuaroMex.Shared;
using QuaroMex.Windows.Services;

namespace QuaroMex.Windows.Tests;

public sealed class RecoveryAndFileTests
{
    [Fact]
    public async Task Delivery_persistsEachIdOnceAndRetriesAFailedPersist()
    {
        var delivery = new RecoveryDiagnosticDelivery();
        var persisted = 0;
        var acknowledged = 0;
        Task Acknowledge() { acknowledged++; return Task.CompletedTask; }

        // A persist that throws leaves the id unmarked, so the next call persists it again.
        await Assert.ThrowsAsync<IOException>(() => delivery.RunAsync("one", () => throw new IOException("disk full"), Acknowledge));
        Assert.True(await delivery.RunAsync("one", () => { persisted++; return Task.CompletedTask; }, Acknowledge));
        Assert.True(await delivery.RunAsync("one", () => { persisted++; return Task.CompletedTask; }, Acknowledge));

        // Two successful calls persist once but acknowledge twice. The failed call acknowledges
        // nothing.
        Assert.Equal(1, persisted);
        Assert.Equal(2, acknowledged);
    }

    [Fact]
    public async Task Delivery_refusesACallWhileAnotherRuns()
    {
        var delivery = new RecoveryDiagnosticDelivery();
        var persisting = new TaskCompletionSource();
        // The persist task is left incomplete, which keeps the first call running.
        var first = delivery.RunAsync("one", () => persisting.Task, () => Task.CompletedTask);

        // A second call, even for another id, returns false at once instead of waiting.
        Assert.False(await delivery.RunAsync("two", () => Task.CompletedTask, () => Task.CompletedTask));
        persisting.SetResult();
        Assert.True(await first);
    }

    [Fact]
    public async Task AtomicEncryptedFile_replacesAnExistingFile()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(directory, "transports.dat");
            await File.WriteAllBytesAsync(path, [1, 2, 3, 4, 5]);

            await AtomicEncryptedFile.WriteAsync(path, new byte[] { 9, 8 });

            Assert.Equal([9, 8], await File.ReadAllBytesAsync(path));
            // Only the target file remains, so no temporary file is left in the directory.
            Assert.Equal([path], Directory.GetFiles(directory));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
