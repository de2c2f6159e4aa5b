/*
 * Derives hex proofs keyed by the Secret bytes: For gives a short token that changes with the
 * release number and the current UTC day, and ContentSeed gives a full-length value tied to one
 * manifest's release and Seal.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalviRen
{
    /// <summary>The launch handshake.</summary>
    internal static class LaunchToken
    {
        private static readonly byte[] Secret = Encoding.ASCII.GetBytes("REPLACE_WITH_LAUNCH_SECRET");

        public static string For(int release)
        {
            using(var hmac = new HMACSHA1(Secret))
            {
                var proof = hmac.ComputeHash(Encoding.ASCII.GetBytes(
                    (release).ToString(CultureInfo.InvariantCulture) + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                var sb = new StringBuilder(16);
                // Keeps only the first 8 of the 20 HMAC-SHA1 bytes, each written as two lowercase
                // hex digits, so the token is always 16 characters.
                for(var i = 0; i < 8; ++i) sb.Append(proof[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string ContentSeed(ReleaseManifest manifest)
        {
            using(var hmac = new HMACSHA256(Secret))
            {
                var proof = hmac.ComputeHash(Encoding.ASCII.GetBytes(
                    "rallerex-content|" + manifest.Release.ToString(CultureInfo.InvariantCulture) + "|" + manifest.Seal));
                var sb = new StringBuilder(64);
                foreach(var b in proof) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
