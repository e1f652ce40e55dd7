/*
 * Computes SHA-256 digests of byte arrays and files as lowercase hex, and compares such hex
 * strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace MuLauncher.Core
{
    /// <summary>SHA-256 в виде строчного hex.</summary>
    public static class Hashing
    {
        public static string BytesSha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        /// <summary>Хэш файла кусками по 64 КБ; onChunk получает размер каждого куска.</summary>
        public static string FileSha256(string path, CancellationToken ct, Action<long> onChunk = null)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                var buf = new byte[65536];
                int n;
                // Cancellation is checked after each read and before the chunk is hashed, so a
                // cancelled hash throws instead of returning a partial digest; onChunk suits
                // progress reporting.
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (onChunk != null) onChunk(n);
                }
                // The empty final block closes the computation so that Hash holds the digest.
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>Без учёта регистра; пустой или null хэш не совпадает ни с чем.</summary>
        public static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Both values are trimmed first, so the same digest with stray spaces or in upper case
            // still matches.
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string Hex(byte[] h)
        {
            // BitConverter gives pairs like AB-CD; removing the dashes and lowering the case gives
            // abcd.
            return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
        }
    }
}
