/*
 * Encrypts and decrypts strings with Windows DPAPI, scoped to the current user and a fixed
 * entropy, and keeps the ciphertext as Base64. It reads and writes that ciphertext through
 * ConfigService.Current.EncryptedDeezerArl, and StoreEncryptedArl saves the config after setting
 * it.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using tabletka.Services;

namespace App.Services
{
    public static class ArlProtector
    {
        /// <summary>
        /// Must be the same when encrypting and decrypting, because a different value makes
        /// Unprotect fail and every stored value would then decrypt to an empty string.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("tabletka::secrets::v1");

        public static string Encrypt(string plaintext)
        {
            if (string.IsNullOrWhiteSpace(plaintext))
                return string.Empty;
            var bytes = Encoding.UTF8.GetBytes(plaintext.Trim());
            try
            {
                var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        public static string Decrypt(string? base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
                return string.Empty;
            byte[]? plain = null;
            try
            {
                plain = ProtectedData.Unprotect(Convert.FromBase64String(base64.Trim()), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // Bad Base64, data from another user account and another entropy all end here, so
                // callers cannot tell a failure from an empty stored value.
                return string.Empty;
            }
            finally
            {
                if (plain is not null)
                    CryptographicOperations.ZeroMemory(plain);
            }
        }

        public static string LoadDecryptedArl()
            => Decrypt(ConfigService.Current.EncryptedDeezerArl);

        public static void StoreEncryptedArl(string plaintextArl)
        {
            ConfigService.Current.EncryptedDeezerArl = Encrypt(plaintextArl);
            ConfigService.Save();
        }
    }
}
