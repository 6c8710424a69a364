/*
 * Tests kernel pieces on their own, without the vault services. These are the passphrase-encrypted
 * backup container, sealing of a recovery code under a 32-byte key, and the vault key service
 * wrapping a new key with DPAPI. Each test instance works in its own temp folder, which Dispose
 * deletes.
 */
using System.Security.Cryptography;
using System.Text;
using QuadaLix.Kernel;

namespace QuadaLix.Tests;

public sealed class KernelTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quadalix-kernel-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task BackupContainerRoundTripsAndRefusesWrongPassphraseAndTampering()
    {
        var payload = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("vault payload ", 5000)));
        var container = Path.Combine(_folder, "backup.mvbackup");
        // The plaintext hash returned on write must equal the one computed on decrypt, which ties
        // the two ends together.
        var written = await BackupContainerV1.EncryptStreamToFileAtomicallyAsync(new MemoryStream(payload), container, "correct horse battery");

        var output = new MemoryStream();
        var read = await BackupContainerV1.DecryptFileToStreamAsync(container, output, "correct horse battery");
        Assert.Equal(payload, output.ToArray());
        Assert.Equal(written.PlaintextSha256, read.PlaintextSha256);

        // A wrong passphrase fails as authentication_failed rather than producing garbage output.
        var wrong = await Assert.ThrowsAsync<BackupContainerException>(() => BackupContainerV1.DecryptFileToStreamAsync(container, new MemoryStream(), "wrong passphrase"));
        Assert.Equal("authentication_failed", wrong.Reason);

        var bytes = File.ReadAllBytes(container);
        // One bit flipped 20 bytes past the header fails in the same way, with the same reason.
        bytes[BackupContainerV1.HeaderSize + 20] ^= 1;
        File.WriteAllBytes(container, bytes);
        var tampered = await Assert.ThrowsAsync<BackupContainerException>(() => BackupContainerV1.DecryptFileToStreamAsync(container, new MemoryStream(), "correct horse battery"));
        Assert.Equal("authentication_failed", tampered.Reason);
    }

    [Fact]
    public void RecoveryCodeProtectorRoundTripsAndRefusesAnotherKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var code = Encoding.UTF8.GetBytes("ABCD-EFGH-JKLM-NPQR");
        var sealedCode = RecoveryCodeProtector.Protect(key, code);

        Assert.Equal(code, RecoveryCodeProtector.Unprotect(key, sealedCode));
        // Unprotecting with a different random 32-byte key throws a CryptographicException or a
        // subclass of it.
        Assert.ThrowsAny<CryptographicException>(() => RecoveryCodeProtector.Unprotect(RandomNumberGenerator.GetBytes(32), sealedCode));
    }

    [Fact]
    public async Task VaultKeyServiceWrapsANewKeyWithDpapiAndReadsItBack()
    {
        var service = new VaultKeyService(VaultStoragePaths.FromRoot(_folder));
        using var created = await service.CreateForNewVaultAsync();
        using var read = await service.ReadExistingRequiredAsync();

        Assert.True(created.Created);
        Assert.False(read.Created);
        // Created is true only for the first call, and both calls yield the same connection
        // password, so the read-back key is the created one.
        Assert.Equal(created.CreateConnectionPassword(), read.CreateConnectionPassword());
        // The key file names the DPAPI current-user protection in plain text.
        Assert.Contains(DpapiVaultKeyProtector.CurrentUserProtectionName, File.ReadAllText(VaultStoragePaths.FromRoot(_folder).KeyPath));
    }
}
