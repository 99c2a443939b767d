using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroMex.Shared;

/// <summary>
/// Replaces sensitive material with a file that is fully persisted before it becomes visible.
/// </summary>
internal static class AtomicEncryptedFile
{
    internal static Task WriteAsync(string path, ReadOnlyMemory<byte> ciphertext, CancellationToken token = default)
        => WriteAsync(path, ciphertext, token, (stream, bytes, cancellation) => stream.WriteAsync(bytes, cancellation).AsTask());

    internal static async Task WriteAsync(
        string path,
        ReadOnlyMemory<byte> ciphertext,
        CancellationToken token,
        Func<FileStream, ReadOnlyMemory<byte>, CancellationToken, Task> write)
    {
        token.ThrowIfCancellationRequested();
        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, ".iconnect-encrypted-" + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await write(stream, ciphertext, token);
                await stream.FlushAsync(token);
                stream.Flush(true);
            }

            token.ThrowIfCancellationRequested();
            if (File.Exists(destination))
            {
                // A committed temporary file is complete before it is ever exposed at the configuration path.
                File.Replace(temporary, destination, null);
            }
            else
            {
                File.Move(temporary, destination);
            }
        }
        finally
        {
            try
            {
                File.Delete(temporary);
            }
            catch (IOException)
            {
                // A stale temporary file is ciphertext only; failure here must not hide the real save result.
            }
            catch (UnauthorizedAccessException)
            {
                // Cleanup is best-effort because the encrypted destination has already been committed.
            }
        }
    }
}
