/*
 * Writes and reads a chunked, passphrase-encrypted backup container. EncryptAsync derives an
 * AES-256-GCM key with PBKDF2-HMAC-SHA256 from a random salt. It writes a 56-byte header, then one
 * sealed record per plaintext chunk, and closes with a sealed final record that carries the total
 * length, the record count and a SHA-256 of the plaintext. DecryptAsync parses the header through
 * InspectHeader, then checks the sequence, length and tag of each record. It compares the final
 * record against what it restored and rejects any byte after it. The file-level wrappers write
 * into a uniquely named temporary file and rename it into place only after a full success.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLix.Kernel;

internal static class BackupContainerV1
{
    /// <summary>
    /// Written into the header and required back by InspectHeader, which rejects any other version.
    /// </summary>
    public const int FormatVersion = 1;
    /// <summary>
    /// Iteration count used when encrypting. Decryption instead uses the count stored in the
    /// header, within the accepted range below.
    /// </summary>
    public const int Pbkdf2Iterations = 600000;
    /// <summary>
    /// Chunk size used when encrypting, 1,048,576 bytes. Each data record except possibly the last
    /// carries exactly this many plaintext bytes.
    /// </summary>
    public const int DefaultChunkSize = 1024 * 1024;
    public const int KeySize = 32;
    public const int SaltSize = 16;
    /// <summary>
    /// The 12-byte GCM nonce is this 8-byte random prefix followed by a 4-byte record sequence
    /// number.
    /// </summary>
    public const int NoncePrefixSize = 8;
    public const int NonceSize = 12;
    public const int TagSize = 16;
    /// <summary>
    /// Layout: magic 0–7, version 8–9, header length 10–11, KDF id 12, cipher id 13, flags 14–15,
    /// iterations 16–19, chunk size 20–23, salt length 24–25, nonce prefix length 26–27, tag length
    /// 28–29, reserved 30–31, salt 32–47, nonce prefix 48–55.
    /// </summary>
    public const int HeaderSize = 56;
    /// <summary>
    /// Bounds that InspectHeader enforces on headers it reads. They cap the KDF work factor and the
    /// per-chunk buffer sizes that a crafted header can make DecryptAsync allocate.
    /// </summary>
    private const int MinAcceptedIterations = 600000;
    private const int MaxAcceptedIterations = 2000000;
    private const int MinAcceptedChunkSize = 4096;
    private const int MaxAcceptedChunkSize = 8 * 1024 * 1024;
    /// <summary>
    /// Record header layout: type byte, then the sequence as uint32 LE, then the plaintext length
    /// as uint32 LE.
    /// </summary>
    private const int RecordHeaderSize = 9;
    /// <summary>
    /// Final record plaintext: total length as int64 (8 bytes), data record count as uint32 (4),
    /// and the SHA-256 of the plaintext (32).
    /// </summary>
    private const int FinalPlaintextSize = 44;
    private const byte KdfPbkdf2HmacSha256 = 1;
    private const byte CipherAes256Gcm = 1;
    private const byte DataRecord = 1;
    private const byte FinalRecord = 2;

    /// <summary>
    /// Eight bytes that must open every header. InspectHeader compares header[0..8] against them.
    /// </summary>
    private static readonly byte[] Magic = "MOCBAK01"u8.ToArray();

    /// <summary>
    /// Encrypts the stream into a new file. The destination must not exist yet, and it appears only
    /// once the whole container has been written and flushed.
    /// </summary>
    public static async Task<BackupContainerInfo> EncryptStreamToFileAtomicallyAsync(
        Stream plaintext,
        string destinationPath,
        string passphrase,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ValidatePassphrase(passphrase);
        // Normalizing first means the parent directory and the temporary name are both derived
        // from the same absolute path.
        destinationPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destinationPath) ?? throw new ArgumentException(
            "The backup destination has no parent directory.",
            nameof(destinationPath));
        Directory.CreateDirectory(directory);
        // An early, friendlier failure. Move with overwrite: false below still throws if the file
        // appears in the meantime.
        if (File.Exists(destinationPath))
        {
            throw new IOException("The backup destination already exists: " + destinationPath);
        }

        // The temporary file sits in the same directory so the final Move is a rename within one
        // directory. The GUID keeps concurrent writers from colliding, and CreateNew refuses an
        // existing name.
        var temporaryPath = Path.Combine(
            directory,
            '.' + Path.GetFileName(destinationPath) + '.' + Guid.NewGuid().ToString("N") + ".partial");
        var promoted = false;
        try
        {
            BackupContainerInfo result;
            using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                result = await EncryptAsync(plaintext, output, passphrase, cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the managed buffer, then Flush(true) asks the OS to push the
                // data to disk before the rename makes the file visible.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, destinationPath, overwrite: false);
            promoted = true;
            return result;
        }
        finally
        {
            // Reached on any exception, including cancellation or a failed Move. The partial file
            // is removed so that only complete containers remain under their final name.
            if (!promoted && File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Mirrors the atomic encrypt wrapper in the other direction. The restored file is renamed into
    /// place only after DecryptAsync has checked the final record and the absence of trailing data.
    /// </summary>
    public static async Task<BackupContainerInfo> DecryptFileForCompatibilityTestingAsync(
        string containerPath,
        string destinationPath,
        string passphrase,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(containerPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ValidatePassphrase(passphrase);
        containerPath = Path.GetFullPath(containerPath);
        destinationPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destinationPath) ?? throw new ArgumentException(
            "The restore destination has no parent directory.",
            nameof(destinationPath));
        Directory.CreateDirectory(directory);
        if (File.Exists(destinationPath))
        {
            throw new IOException("The restore destination already exists: " + destinationPath);
        }

        var temporaryPath = Path.Combine(
            directory,
            '.' + Path.GetFileName(destinationPath) + '.' + Guid.NewGuid().ToString("N") + ".partial");
        var promoted = false;
        try
        {
            BackupContainerInfo result;
            using (var input = new FileStream(
                containerPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                result = await DecryptAsync(input, output, passphrase, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, destinationPath, overwrite: false);
            promoted = true;
            return result;
        }
        finally
        {
            if (!promoted && File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Streams the restored plaintext into a caller-owned stream, which this method neither
    /// disposes nor truncates. Because chunks are written as they authenticate, the stream may
    /// already hold earlier chunks when a later check throws.
    /// </summary>
    public static async Task<BackupContainerInfo> DecryptFileToStreamAsync(
        string containerPath,
        Stream destination,
        string passphrase,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(containerPath);
        ArgumentNullException.ThrowIfNull(destination);
        ValidatePassphrase(passphrase);
        using var input = new FileStream(
            Path.GetFullPath(containerPath),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await DecryptAsync(input, destination, passphrase, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts a span longer than 56 bytes and uses only the first 56. It throws
    /// BackupContainerException with code truncated, unsupported_format or invalid_header, and
    /// returns the parameters needed for decryption.
    /// </summary>
    public static BackupContainerHeader InspectHeader(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length < HeaderSize)
        {
            throw new BackupContainerException("truncated", "The backup header is incomplete.");
        }

        var header = encoded[..HeaderSize];
        // Checked before the version so that a non-container file is reported as
        // unsupported_format rather than as a bad version.
        if (!header[..Magic.Length].SequenceEqual(Magic))
        {
            throw new BackupContainerException(
                "unsupported_format",
                "The file is not a PelriTo backup.");
        }

        var formatVersion = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(8, 2));
        if (formatVersion != FormatVersion)
        {
            throw new BackupContainerException(
                "unsupported_format",
                $"PelriTo backup format version {formatVersion} is not supported.");
        }

        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(10, 2));
        var kdfId = header[12];
        var cipherId = header[13];
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(14, 2));
        var iterations = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(16, 4));
        var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(20, 4));
        var saltLength = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(24, 2));
        var nonceLength = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(26, 2));
        var tagLength = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(28, 2));
        var reserved = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(30, 2));

        // Every field must match what CreateHeader writes exactly, except iterations and chunk
        // size, which only need to fall in their accepted ranges. For example, a chunk size of
        // 2048 or an iteration count of 100,000 is rejected here.
        var valid = headerLength == HeaderSize &&
                    kdfId == KdfPbkdf2HmacSha256 &&
                    cipherId == CipherAes256Gcm &&
                    flags == 0 &&
                    reserved == 0 &&
                    saltLength == SaltSize &&
                    nonceLength == NoncePrefixSize &&
                    tagLength == TagSize &&
                    iterations is >= MinAcceptedIterations and <= MaxAcceptedIterations &&
                    chunkSize is >= MinAcceptedChunkSize and <= MaxAcceptedChunkSize;
        if (!valid)
        {
            throw new BackupContainerException(
                "invalid_header",
                "The backup header contains unsupported or unsafe parameters.");
        }

        // The first argument keeps the exact 56 header bytes, because DecryptRecord uses them as
        // part of every record's associated data. The checked casts cannot overflow, since both
        // values were range-checked above.
        return new BackupContainerHeader(
            header.ToArray(),
            checked((int)iterations),
            checked((int)chunkSize),
            header.Slice(32, SaltSize).ToArray(),
            header.Slice(48, NoncePrefixSize).ToArray());
    }

    /// <summary>
    /// Record stream: for each chunk, a 9-byte record header, the ciphertext and a 16-byte tag,
    /// then one final record. For example, 2,621,440 bytes of input give data records 0 and 1 of
    /// 1,048,576 bytes, record 2 of 524,288 bytes, and a final record with sequence 3. That makes
    /// 2,621,640 bytes in total.
    /// </summary>
    private static async Task<BackupContainerInfo> EncryptAsync(
        Stream plaintext,
        Stream destination,
        string passphrase,
        CancellationToken cancellationToken)
    {
        if (!plaintext.CanRead)
        {
            throw new ArgumentException("The plaintext stream is not readable.", nameof(plaintext));
        }
        if (!destination.CanWrite)
        {
            throw new ArgumentException("The backup stream is not writable.", nameof(destination));
        }

        // A fresh salt and nonce prefix for each container give a distinct key and nonce space per
        // backup. Nonces within one container differ only by sequence.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var noncePrefix = RandomNumberGenerator.GetBytes(NoncePrefixSize);
        var header = CreateHeader(salt, noncePrefix);
        var passwordBytes = Encoding.UTF8.GetBytes(passphrase);
        var key = new byte[KeySize];
        var plaintextBuffer = new byte[DefaultChunkSize];
        var ciphertextBuffer = new byte[DefaultChunkSize];
        var tag = new byte[TagSize];
        var finalPlaintext = new byte[FinalPlaintextSize];
        var finalCiphertext = new byte[finalPlaintext.Length];

        try
        {
            // The header is written after key derivation, so a KDF failure leaves nothing in the
            // destination.
            DeriveKey(passwordBytes, salt, Pbkdf2Iterations, key);
            await destination.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            using var aes = new AesGcm(key, TagSize);
            using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long totalLength = 0;
            uint sequence = 0;
            while (true)
            {
                var plaintextLength = await ReadChunkAsync(plaintext, plaintextBuffer, cancellationToken)
                    .ConfigureAwait(false);
                // ReadChunkAsync returns 0 only at end of input. Empty input therefore produces no
                // data records, and the final record then holds length 0, count 0 and the SHA-256
                // of nothing.
                if (plaintextLength == 0)
                {
                    break;
                }

                // uint.MaxValue is reserved as the final record's nonce sequence. Stopping here
                // keeps any data record from reusing that nonce.
                if (sequence == uint.MaxValue)
                {
                    throw new BackupContainerException(
                        "payload_too_large",
                        "The backup exceeded the format's maximum chunk count.");
                }

                // The hash and total cover plaintext only. They are sealed into the final record
                // so the reader can confirm that it received the whole payload.
                incrementalHash.AppendData(plaintextBuffer, 0, plaintextLength);
                totalLength = checked(totalLength + plaintextLength);

                var recordHeader = CreateRecordHeader(DataRecord, sequence, plaintextLength);
                var nonce = CreateNonce(noncePrefix, sequence);
                // The associated data is the full header plus this record header. A change to any
                // header field, or to this record's type, sequence or length, therefore makes the
                // tag fail.
                var associatedData = CreateAssociatedData(header, recordHeader);
                aes.Encrypt(
                    nonce,
                    plaintextBuffer.AsSpan(0, plaintextLength),
                    ciphertextBuffer.AsSpan(0, plaintextLength),
                    tag,
                    associatedData);
                await destination.WriteAsync(recordHeader, cancellationToken).ConfigureAwait(false);
                await destination.WriteAsync(ciphertextBuffer.AsMemory(0, plaintextLength), cancellationToken)
                    .ConfigureAwait(false);
                // The same tag buffer is reused for each record, because it is written out before
                // the next Encrypt overwrites it.
                await destination.WriteAsync(tag, cancellationToken).ConfigureAwait(false);
                sequence++;
            }

            var plaintextHash = incrementalHash.GetHashAndReset();
            BinaryPrimitives.WriteInt64LittleEndian(finalPlaintext.AsSpan(0, 8), totalLength);
            BinaryPrimitives.WriteUInt32LittleEndian(finalPlaintext.AsSpan(8, 4), sequence);
            plaintextHash.CopyTo(finalPlaintext, 12);
            // The final record's sequence field equals the number of data records, which is
            // exactly the next sequence DecryptAsync expects. Its nonce instead uses
            // uint.MaxValue.
            var finalHeader = CreateRecordHeader(FinalRecord, sequence, finalPlaintext.Length);
            var finalNonce = CreateNonce(noncePrefix, uint.MaxValue);
            var finalAssociatedData = CreateAssociatedData(header, finalHeader);
            aes.Encrypt(finalNonce, finalPlaintext, finalCiphertext, tag, finalAssociatedData);
            await destination.WriteAsync(finalHeader, cancellationToken).ConfigureAwait(false);
            await destination.WriteAsync(finalCiphertext, cancellationToken).ConfigureAwait(false);
            await destination.WriteAsync(tag, cancellationToken).ConfigureAwait(false);
            return CreateInfo(totalLength, sequence, Convert.ToHexString(plaintextHash));
        }
        finally
        {
            // Clears derived and plaintext material on success and on failure alike.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintextBuffer);
            CryptographicOperations.ZeroMemory(ciphertextBuffer);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(finalPlaintext);
            CryptographicOperations.ZeroMemory(finalCiphertext);
        }
    }

    /// <summary>
    /// Reads the header, derives the key from its salt and iteration count, then loops over
    /// records. It returns only after a valid final record followed by end of stream. Every failure
    /// in the format surfaces as a BackupContainerException carrying a short code.
    /// </summary>
    private static async Task<BackupContainerInfo> DecryptAsync(
        Stream source,
        Stream destination,
        string passphrase,
        CancellationToken cancellationToken)
    {
        if (!source.CanRead)
        {
            throw new ArgumentException("The backup stream is not readable.", nameof(source));
        }
        if (!destination.CanWrite)
        {
            throw new ArgumentException("The restore stream is not writable.", nameof(destination));
        }

        var encodedHeader = new byte[HeaderSize];
        await ReadExactlyAsync(source, encodedHeader, "The backup header is incomplete.", cancellationToken)
            .ConfigureAwait(false);
        var header = InspectHeader(encodedHeader);
        var passwordBytes = Encoding.UTF8.GetBytes(passphrase);
        var key = new byte[KeySize];
        // Sized from the header's chunk size, at most 8 MiB. The 44-byte final record always fits,
        // because the minimum accepted chunk size is 4096.
        var plaintextBuffer = new byte[header.ChunkSize];
        var ciphertextBuffer = new byte[header.ChunkSize];
        var tag = new byte[TagSize];

        try
        {
            DeriveKey(passwordBytes, header.Salt, header.Iterations, key);
            using var aes = new AesGcm(key, TagSize);
            using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long totalLength = 0;
            uint expectedSequence = 0;
            while (true)
            {
                var recordHeader = new byte[RecordHeaderSize];
                // A single byte is read first so that a clean end of stream at a record boundary
                // gives the specific message about the missing final record. A break inside a
                // header gives the generic one.
                var firstByte = await ReadOneByteAsync(source, cancellationToken).ConfigureAwait(false);
                if (firstByte < 0)
                {
                    throw new BackupContainerException(
                        "truncated",
                        "The backup ended before its authenticated final record.");
                }

                recordHeader[0] = checked((byte)firstByte);
                await ReadExactlyAsync(
                        source,
                        recordHeader.AsMemory(1),
                        "A backup record header is incomplete.",
                        cancellationToken)
                    .ConfigureAwait(false);
                var recordType = recordHeader[0];
                var sequence = BinaryPrimitives.ReadUInt32LittleEndian(recordHeader.AsSpan(1, 4));
                var plaintextLength = BinaryPrimitives.ReadUInt32LittleEndian(recordHeader.AsSpan(5, 4));

                // Sequences must run 0, 1, 2 … without gaps. A dropped, repeated or swapped record
                // is rejected here, before any decryption.
                if (sequence != expectedSequence)
                {
                    throw new BackupContainerException(
                        "invalid_record",
                        "Backup records are missing, duplicated, or out of order.");
                }

                if (recordType == DataRecord)
                {
                    // A zero length is refused because the writer never emits an empty data
                    // record. The uint.MaxValue guard keeps data nonces apart from the final
                    // record's nonce.
                    if (expectedSequence == uint.MaxValue ||
                        plaintextLength == 0 ||
                        plaintextLength > header.ChunkSize)
                    {
                        throw new BackupContainerException(
                            "invalid_record",
                            "A backup data record has an invalid length.");
                    }

                    var length = checked((int)plaintextLength);
                    await ReadExactlyAsync(
                            source,
                            ciphertextBuffer.AsMemory(0, length),
                            "A backup data record is truncated.",
                            cancellationToken)
                        .ConfigureAwait(false);
                    await ReadExactlyAsync(
                            source,
                            tag,
                            "A backup authentication tag is truncated.",
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Each chunk is authenticated before it reaches the destination. The
                    // whole-payload length, count and hash are checked only at the final record.
                    DecryptRecord(
                        aes,
                        header,
                        recordHeader,
                        sequence,
                        ciphertextBuffer.AsSpan(0, length),
                        tag,
                        plaintextBuffer.AsSpan(0, length));
                    incrementalHash.AppendData(plaintextBuffer, 0, length);
                    totalLength = checked(totalLength + length);
                    await destination.WriteAsync(plaintextBuffer.AsMemory(0, length), cancellationToken)
                        .ConfigureAwait(false);
                    expectedSequence++;
                    continue;
                }

                // Any type byte other than 1 or 2 ends up here, as does a final record whose
                // length is not 44.
                if (recordType != FinalRecord || plaintextLength != FinalPlaintextSize)
                {
                    throw new BackupContainerException(
                        "invalid_record",
                        "The backup contains an unknown record type or invalid final record.");
                }

                await ReadExactlyAsync(
                        source,
                        ciphertextBuffer.AsMemory(0, FinalPlaintextSize),
                        "The backup final record is truncated.",
                        cancellationToken)
                    .ConfigureAwait(false);
                await ReadExactlyAsync(
                        source,
                        tag,
                        "The backup final authentication tag is truncated.",
                        cancellationToken)
                    .ConfigureAwait(false);
                // Decrypted with the reserved uint.MaxValue nonce, matching EncryptAsync. Its
                // record header, which carries the record count as its sequence, is bound through
                // the associated data.
                DecryptRecord(
                    aes,
                    header,
                    recordHeader,
                    uint.MaxValue,
                    ciphertextBuffer.AsSpan(0, FinalPlaintextSize),
                    tag,
                    plaintextBuffer.AsSpan(0, FinalPlaintextSize));
                var claimedLength = BinaryPrimitives.ReadInt64LittleEndian(plaintextBuffer.AsSpan(0, 8));
                var claimedRecordCount = BinaryPrimitives.ReadUInt32LittleEndian(plaintextBuffer.AsSpan(8, 4));
                // The hash occupies bytes 12–43. KeySize is used as the length because SHA-256
                // output is also 32 bytes.
                var claimedHash = plaintextBuffer.AsSpan(12, KeySize);
                var actualHash = incrementalHash.GetHashAndReset();
                // The count check compares with expectedSequence, which by now equals the number
                // of data records that were accepted.
                if (claimedLength != totalLength ||
                    claimedRecordCount != expectedSequence ||
                    !CryptographicOperations.FixedTimeEquals(claimedHash, actualHash))
                {
                    throw new BackupContainerException(
                        "final_validation_failed",
                        "The backup final record does not match the restored payload.");
                }

                // The container must end right after the final tag. Any extra byte is refused even
                // though everything before it authenticated.
                var trailing = await ReadOneByteAsync(source, cancellationToken).ConfigureAwait(false);
                if (trailing >= 0)
                {
                    throw new BackupContainerException(
                        "appended_data",
                        "The backup contains data after its authenticated final record.");
                }

                // Reports the parameters read from the header rather than the encrypt defaults,
                // since older or differently tuned containers may use other values in the accepted
                // ranges.
                return CreateInfo(totalLength, expectedSequence, Convert.ToHexString(actualHash), header.Iterations, header.ChunkSize);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintextBuffer);
            CryptographicOperations.ZeroMemory(ciphertextBuffer);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Produces the exact layout that InspectHeader validates. The flags and reserved fields are
    /// always zero.
    /// </summary>
    private static byte[] CreateHeader(byte[] salt, byte[] noncePrefix)
    {
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8, 2), FormatVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10, 2), HeaderSize);
        header[12] = KdfPbkdf2HmacSha256;
        header[13] = CipherAes256Gcm;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(14, 2), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16, 4), Pbkdf2Iterations);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20, 4), DefaultChunkSize);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(24, 2), SaltSize);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(26, 2), NoncePrefixSize);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(28, 2), TagSize);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(30, 2), 0);
        salt.CopyTo(header, 32);
        noncePrefix.CopyTo(header, 48);
        return header;
    }

    /// <summary>
    /// The checked cast throws OverflowException for a negative length, and otherwise encodes it as
    /// uint32 little-endian.
    /// </summary>
    private static byte[] CreateRecordHeader(byte type, uint sequence, int plaintextLength)
    {
        var record = new byte[RecordHeaderSize];
        record[0] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(1, 4), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(5, 4), checked((uint)plaintextLength));
        return record;
    }

    /// <summary>
    /// Concatenates the header and the record header, 56 + 9 = 65 bytes, into the associated data
    /// that both Encrypt and Decrypt must rebuild identically.
    /// </summary>
    private static byte[] CreateAssociatedData(byte[] header, byte[] recordHeader)
    {
        var associatedData = new byte[header.Length + recordHeader.Length];
        header.CopyTo(associatedData, 0);
        recordHeader.CopyTo(associatedData, header.Length);
        return associatedData;
    }

    /// <summary>
    /// Bytes 0–7 are the prefix and bytes 8–11 are the sequence in little-endian. Data record 5
    /// thus ends in 05 00 00 00, and the final record ends in FF FF FF FF.
    /// </summary>
    private static byte[] CreateNonce(byte[] prefix, uint sequence)
    {
        var nonce = new byte[NonceSize];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(8, 4), sequence);
        return nonce;
    }

    /// <summary>
    /// Fills all of destination, 32 bytes, with PBKDF2-HMAC-SHA256 output.
    /// </summary>
    private static void DeriveKey(byte[] passwordBytes, byte[] salt, int iterations, byte[] destination)
    {
        Rfc2898DeriveBytes.Pbkdf2(
            passwordBytes,
            salt,
            destination,
            iterations,
            HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Rebuilds the nonce and associated data from the parsed header and record header. A failed
    /// tag check is mapped to one authentication_failed code, so a wrong passphrase and altered
    /// data cannot be told apart.
    /// </summary>
    private static void DecryptRecord(
        AesGcm aes,
        BackupContainerHeader header,
        byte[] recordHeader,
        uint nonceSequence,
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> tag,
        Span<byte> plaintext)
    {
        var nonce = CreateNonce(header.NoncePrefix, nonceSequence);
        var associatedData = CreateAssociatedData(header.Encoded, recordHeader);
        try
        {
            aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        }
        catch (CryptographicException exception)
        {
            throw new BackupContainerException(
                "authentication_failed",
                "The recovery code is incorrect or the backup was modified.",
                exception);
        }
    }

    /// <summary>
    /// Keeps reading until the buffer is full or the stream ends, so short reads from the source
    /// still produce full-size chunks. A return value below the buffer length means end of input.
    /// </summary>
    private static async Task<int> ReadChunkAsync(
        Stream source,
        byte[] buffer,
        CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var count = await source.ReadAsync(
                    buffer.AsMemory(total, buffer.Length - total),
                    cancellationToken)
                .ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }
            total += count;
        }

        return total;
    }

    /// <summary>
    /// Unlike ReadChunkAsync, reaching end of stream before the buffer is full is an error, raised
    /// with the caller's message under code truncated.
    /// </summary>
    private static async Task ReadExactlyAsync(
        Stream source,
        Memory<byte> destination,
        string truncatedMessage,
        CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < destination.Length)
        {
            var count = await source.ReadAsync(
                    destination[total..],
                    cancellationToken)
                .ConfigureAwait(false);
            if (count == 0)
            {
                throw new BackupContainerException("truncated", truncatedMessage);
            }
            total += count;
        }
    }

    /// <summary>
    /// Returns -1 at end of stream and otherwise a value in 0–255. This lets callers tell a clean
    /// end apart from the start of another record.
    /// </summary>
    private static async Task<int> ReadOneByteAsync(Stream source, CancellationToken cancellationToken)
    {
        var one = new byte[1];
        var count = await source.ReadAsync(one, cancellationToken).ConfigureAwait(false);
        return count == 0 ? -1 : one[0];
    }

    /// <summary>
    /// The defaults describe what EncryptAsync writes. DecryptAsync overrides them with the values
    /// taken from the header.
    /// </summary>
    private static BackupContainerInfo CreateInfo(
        long plaintextLength,
        uint dataChunkCount,
        string plaintextSha256,
        int kdfIterations = Pbkdf2Iterations,
        int chunkSize = DefaultChunkSize)
    {
        return new BackupContainerInfo(
            FormatVersion,
            "PBKDF2-HMAC-SHA256",
            kdfIterations,
            "AES-256-GCM",
            chunkSize,
            TagSize,
            plaintextLength,
            dataChunkCount,
            plaintextSha256);
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only passphrases. It also rejects those whose UTF-8
    /// encoding exceeds the byte limit defined by RecoveryCodeProtector, so the key is derived from
    /// the same bytes that are counted here.
    /// </summary>
    private static void ValidatePassphrase(string passphrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        if (Encoding.UTF8.GetByteCount(passphrase) > RecoveryCodeProtector.MaximumUtf8ByteCount)
        {
            throw new ArgumentException(
                "The recovery code exceeds the v1 UTF-8 length limit.",
                nameof(passphrase));
        }
    }
}
