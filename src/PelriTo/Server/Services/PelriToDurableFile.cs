/*
 * Writes UTF-8 text by first filling a uniquely named temporary file beside the destination,
 * flushing it to disk, and only then moving it into place, so the destination is never left
 * half-written. ReplaceText overwrites, while TryCreateText leaves an existing file alone.
 */
using System.Security.Cryptography;

namespace PelriTo.Server.Services;

/// <summary>
/// Small atomic-file helpers for the GUI's non-secret and opaque recovery
/// artifacts.
/// </summary>
internal static class PelriToDurableFile
{
    internal static void ReplaceText(
        string destinationPath, string contents)
    {
        WriteText(destinationPath, contents, overwrite: true);
    }

    internal static bool TryCreateText(
        string destinationPath, string contents)
    {
        try
        {
            // With overwrite false, File.Move throws IOException if the destination exists; the
            // filter turns only that case into false, and other I/O failures still propagate.
            WriteText(destinationPath, contents, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(destinationPath))
        {
            return false;
        }
    }

    private static void WriteText(
        string destinationPath, string contents, bool overwrite)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var directory = Path.GetDirectoryName(destinationPath)
            ?? throw new ArgumentException(
                "The durable file has no parent directory.", nameof(destinationPath));
        Directory.CreateDirectory(directory);
        // The dot prefix and fresh GUID keep the temporary name apart from the destination and
        // from concurrent writers.
        var temp = Path.Combine(
            directory,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        var bytes = System.Text.Encoding.UTF8.GetBytes(contents);
        try
        {
            using (var stream = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, options: FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, destinationPath, overwrite: overwrite);
        }
        finally
        {
            // The finally block runs on success and failure alike: the encoded copy is cleared,
            // and a temp file left by a failed write or move is deleted.
            CryptographicOperations.ZeroMemory(bytes);
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
