/*
 * Versions file contents by their SHA-256 digest, written as 64 lowercase hex characters; a null
 * array hashes like an empty one. Matches recomputes the digest and ignores the case of the hex
 * digits.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace ZalraRia.Thing.RemoteConfig {
    public static class FileVersion {
        public static string Hash(byte[] bytes) {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(bytes ?? Array.Empty<byte>());
            var result = new System.Text.StringBuilder(hash.Length * 2);
            foreach (byte b in hash) result.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return result.ToString();
        }
        public static bool Matches(string expectedHash, byte[] current) =>
            string.Equals(expectedHash, Hash(current), StringComparison.OrdinalIgnoreCase);
    }
}
