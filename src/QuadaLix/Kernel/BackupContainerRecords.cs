namespace QuadaLix.Kernel;

/// <summary>
/// The non-secret summary of a v1 backup container; <see cref="PlaintextSha256"/> is the uppercase hex digest
/// of the decrypted payload.
/// </summary>
internal sealed record BackupContainerInfo(
    int FormatVersion,
    string Kdf,
    int KdfIterations,
    string Cipher,
    int ChunkSize,
    int TagSize,
    long PlaintextLength,
    uint DataChunkCount,
    string PlaintextSha256);

/// <summary>
/// The parsed 56-byte container header; <see cref="Encoded"/> is the raw header, the prefix of every record's associated data.
/// </summary>
internal sealed record BackupContainerHeader(
    byte[] Encoded,
    int Iterations,
    int ChunkSize,
    byte[] Salt,
    byte[] NoncePrefix);

internal sealed class BackupContainerException : Exception
{
    public BackupContainerException(string reason, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
    }

    public string Reason { get; }
}
