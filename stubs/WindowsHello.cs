// Stand-in for Windows Hello (Windows.Security.Credentials.KeyCredentialManager and
// Windows.Security.Credentials.UI.UserConsentVerifier), a sign-in device this machine lacks.
// A named per-user key credential is a random secret kept in a file under LocalApplicationData;
// signing is HMAC-SHA256 with it, so the same credential signs the same data alike.
// QUADALIX_HELLO sets the answers: unset = no Windows Hello on this machine, "usable" = every
// prompt is approved, "cancel" = Hello is present and the user cancels every prompt.
using System.Security.Cryptography;

namespace Windows.Security.Credentials
{
    internal enum KeyCredentialStatus
    {
        Success = 0,
        UnknownError = 1,
        NotFound = 2,
        UserCanceled = 3,
    }

    internal enum KeyCredentialCreationOption
    {
        ReplaceExisting = 0,
    }

    internal sealed class KeyCredentialRetrievalResult(KeyCredentialStatus status, KeyCredential? credential)
    {
        public KeyCredentialStatus Status { get; } = status;

        public KeyCredential? Credential { get; } = credential;
    }

    internal sealed class KeyCredentialOperationResult(KeyCredentialStatus status, byte[]? result)
    {
        public KeyCredentialStatus Status { get; } = status;

        public byte[]? Result { get; } = result;
    }

    internal sealed class KeyCredential(string path)
    {
        public Task<KeyCredentialOperationResult> RequestSignAsync(byte[] data)
        {
            if (WindowsHelloStandIn.Answer != "usable")
                return Task.FromResult(new KeyCredentialOperationResult(WindowsHelloStandIn.RefusedStatus, null));
            using var hmac = new HMACSHA256(File.ReadAllBytes(path));
            return Task.FromResult(new KeyCredentialOperationResult(KeyCredentialStatus.Success, hmac.ComputeHash(data)));
        }
    }

    internal static class KeyCredentialManager
    {
        /// <summary>
        /// The option argument is ignored and any existing key file is overwritten. That matches
        /// ReplaceExisting, the only value this stub defines, whereas Windows also offers
        /// FailIfExists.
        /// </summary>
        public static Task<KeyCredentialRetrievalResult> RequestCreateAsync(string name, KeyCredentialCreationOption option)
        {
            if (WindowsHelloStandIn.Answer != "usable")
                return Task.FromResult(new KeyCredentialRetrievalResult(WindowsHelloStandIn.RefusedStatus, null));
            var path = WindowsHelloStandIn.CredentialPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            return Task.FromResult(new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, new KeyCredential(path)));
        }

        public static Task<KeyCredentialRetrievalResult> OpenAsync(string name)
        {
            var path = WindowsHelloStandIn.CredentialPath(name);
            var status = WindowsHelloStandIn.Answer is null ? KeyCredentialStatus.UnknownError
                : File.Exists(path) ? KeyCredentialStatus.Success
                : KeyCredentialStatus.NotFound;
            return Task.FromResult(new KeyCredentialRetrievalResult(status, status == KeyCredentialStatus.Success ? new KeyCredential(path) : null));
        }

        public static Task DeleteAsync(string name)
        {
            File.Delete(WindowsHelloStandIn.CredentialPath(name));
            return Task.CompletedTask;
        }
    }

    internal static class WindowsHelloStandIn
    {
        internal const string Variable = "QUADALIX_HELLO";

        /// <summary>"usable", "cancel", or null when this machine has no Windows Hello.</summary>
        internal static string? Answer =>
            Environment.GetEnvironmentVariable(Variable) is "usable" or "cancel" ? Environment.GetEnvironmentVariable(Variable) : null;

        internal static KeyCredentialStatus RefusedStatus =>
            Answer == "cancel" ? KeyCredentialStatus.UserCanceled : KeyCredentialStatus.UnknownError;

        internal static string CredentialPath(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsHelloStandIn", name + ".key");
    }
}

namespace Windows.Security.Credentials.UI
{
    internal enum UserConsentVerifierAvailability
    {
        Available = 0,
        DeviceNotPresent = 1,
        NotConfiguredForUser = 2,
    }

    internal static class UserConsentVerifier
    {
        /// <summary>
        /// This stub never answers NotConfiguredForUser, which the real verifier reports when a
        /// device is present but not set up for the current user.
        /// </summary>
        public static Task<UserConsentVerifierAvailability> CheckAvailabilityAsync() =>
            Task.FromResult(WindowsHelloStandIn.Answer is null
                ? UserConsentVerifierAvailability.DeviceNotPresent
                : UserConsentVerifierAvailability.Available);
    }
}
