// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), which Linux does not have.
// It is not DPAPI: it protects data with AES-GCM under a random 256-bit key kept in a file of the
// user's home (~/.local/share/PcCafePlatform/dpapi-standin/<scope>.key, mode 0600), binding the scope
// and the optional entropy into the tag, so tampered data, another key or other entropy give
// CryptographicException. LocalMachine scope uses its own key file, kept in the same user folder here.
// Only the members 001 calls are here. Referenced by the tests and examples only, never by 001.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        private const byte Version = 1;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int HeaderSize = 2 + NonceSize + TagSize;

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            var output = new byte[HeaderSize + userData.Length];
            output[0] = Version;
            output[1] = (byte)scope;
            RandomNumberGenerator.Fill(output.AsSpan(2, NonceSize));
            using var aes = new AesGcm(LoadOrCreateKey(scope), TagSize);
            aes.Encrypt(output.AsSpan(2, NonceSize), userData, output.AsSpan(HeaderSize), output.AsSpan(2 + NonceSize, TagSize),
                AssociatedData(scope, optionalEntropy));
            return output;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < HeaderSize || encryptedData[0] != Version || encryptedData[1] != (byte)scope)
            {
                throw new CryptographicException("The data is not protected data of this user and scope.");
            }

            var plain = new byte[encryptedData.Length - HeaderSize];
            using var aes = new AesGcm(LoadOrCreateKey(scope), TagSize);
            // A wrong key, other entropy or altered bytes fail the tag check (AuthenticationTagMismatchException).
            aes.Decrypt(encryptedData.AsSpan(2, NonceSize), encryptedData.AsSpan(HeaderSize), encryptedData.AsSpan(2 + NonceSize, TagSize), plain,
                AssociatedData(scope, optionalEntropy));
            return plain;
        }

        private static byte[] AssociatedData(DataProtectionScope scope, byte[]? entropy)
        {
            var data = new byte[1 + (entropy?.Length ?? 0)];
            data[0] = (byte)scope;
            entropy?.CopyTo(data, 1);
            return data;
        }

        private static byte[] LoadOrCreateKey(DataProtectionScope scope)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "PcCafePlatform", "dpapi-standin");
            var path = Path.Combine(folder, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");
            if (File.Exists(path))
            {
                return ReadKey(path);
            }

            Directory.CreateDirectory(folder);
            var key = RandomNumberGenerator.GetBytes(32);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            using (var stream = new FileStream(temp, options))
            {
                stream.Write(key);
                stream.Flush(flushToDisk: true);
            }

            try
            {
                // The move fails when another process made the key first; its key is then the one used.
                File.Move(temp, path, overwrite: false);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(temp);
                return ReadKey(path);
            }
        }

        private static byte[] ReadKey(string path)
        {
            var key = File.ReadAllBytes(path);
            return key.Length == 32 ? key : throw new CryptographicException($"The protection key file {path} is damaged.");
        }
    }
}
