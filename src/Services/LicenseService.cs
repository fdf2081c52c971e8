/*
 * Checks a licence key against this machine's id and an embedded salt. GetHwid derives the id.
 * CheckLicenseKey first checks the key's rough shape, then rebuilds the expected key from the id
 * and the key's own first segment, and compares the two. Only after a match does it read that
 * segment as a hex Unix time to test for expiry. Each outcome is returned as a flag plus its
 * message.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace DaltaVo.Services
{
    public static class LicenseService
    {
        /// <summary>
        /// Appended to every digest input by Combine, so the expected key depends on it as well as
        /// on the id and the expiry segment.
        /// </summary>
        private static string Salt => Obf.D1(new byte[] { 0x00 }); // placeholder: supply the obfuscated salt bytes
        /// <summary>
        /// These four messages are rebuilt through Obf.D1 on every property access, and
        /// CheckLicenseKey returns each one for one outcome.
        /// </summary>
        private static string MsgBadFormat => Obf.D1(new byte[] { 138, 165, 64, 84, 199, 214, 250, 216, 31, 64, 70, 199, 211, 250, 218, 239, 45, 18, 167, 188, 169, 139, 180, 177, 16, 140, 189, 155, 139, 189, 65, 119, 54 }); 
        private static string MsgWrongKey => Obf.D1(new byte[] { 138, 165, 64, 84, 199, 214, 250, 216, 31, 67, 89, 199, 221, 250, 216, 239, 36, 226, 199, 208, 251, 239, 239, 45, 18, 162, 188, 170, 138, 138, 177, 18, 166, 189, 155, 139, 190, 67, 89, 199, 221, 11, 138, 133, 65, 124, 199, 209, 251, 229, 238, 29, 19, 153, 188, 169, 138, 138, 64, 66, 199, 222, 251, 239, 31, 65, 114, 198, 237, 251, 231, 239, 33, 18, 172, 191, 184, 138, 143, 65, 127, 54 }); 
        private static string MsgExpired => Obf.D1(new byte[] { 138, 164, 65, 122, 198, 235, 251, 239, 239, 44, 18, 160, 189, 147, 139, 176, 177, 19, 148, 189, 155, 136, 164, 64, 73, 198, 239, 250, 209, 31, 65, 114, 198, 226, 249, 193, 238, 19, 18, 167, 189, 144, 136, 172, 65, 114, 199, 208, 10 }); 
        private static string MsgOk => Obf.D1(new byte[] { 138, 159, 65, 114, 198, 236, 250, 216, 239, 33, 18, 172, 189, 159, 139, 180 }); 

        /// <summary>
        /// The id a key is issued for: 16 hex digits from the Windows installation's MachineGuid,
        /// or from the machine name where the registry cannot be read. Never throws.
        /// </summary>
        public static string GetHwid()
        {
            string source;
            try { source = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string; }
            catch { source = null; }
            if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName;
            // Convert.ToHexString turns the 32-byte hash into 64 uppercase hex digits, and only
            // the first 16 are kept.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16];
        }

        public static (bool valid, string msg) CheckLicenseKey(string hwid, string key)
        {
            if (!HasValidShape(key)) return (false, MsgBadFormat);

            var (expHex, expectedKey) = BuildExpected(hwid, key);

            if (!SecureEquals(key, expectedKey))
                return (false, MsgWrongKey);

            // Lifetime keys skip the time check entirely, so their segment is never parsed as a
            // number.
            if (!IsLifetime(expHex) && IsExpired(expHex))
                return (false, MsgExpired);

            return (true, MsgOk);
        }

        private static bool HasValidShape(string key)
        {
            // Only total length and dash count are checked here, so "ABCDEFGHIJ-K-LMNOP" passes.
            // The rebuilt key is the first segment plus 10 characters, so an 18-character key can
            // only match when that segment has exactly 8.
            return !string.IsNullOrWhiteSpace(key) && key.Length == 18 && key.Split('-').Length == 3;
        }

        private static (string exp, string key) BuildExpected(string hwid, string key)
        {
            var parts = key.Split('-');
            var expHex = parts[0];

            var digest = Digest(Combine(hwid, expHex)).ToUpper();
            // Example: segment "65000000" with a digest starting "3fa8c0d1" gives
            // "65000000-3FA8-C0D1". The comparison is case-sensitive, so the last two groups of a
            // key must be uppercase.
            var expected = $"{expHex}-{digest[..4]}-{digest.Substring(4, 4)}";

            return (expHex, expected);
        }

        /// <summary>
        /// Plain concatenation with no separator, in the order id, expiry segment, salt.
        /// </summary>
        private static string Combine(string hwid, string expHex) => hwid + expHex + Salt;

        /// <summary>
        /// An ordinal match, so only this exact uppercase text counts as lifetime.
        /// </summary>
        private static bool IsLifetime(string expHex) => expHex == "FFFFFFFF";

        private static bool IsExpired(string expHex)
        {
            try
            {
                // Example: "65000000" parses to 1694498816 seconds. Any character that is not hex
                // makes Convert throw, and the catch then treats the key as expired.
                long until = Convert.ToInt64(expHex, 16);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return now > until;
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns false at once when the lengths differ. Otherwise it XORs every pair of
        /// characters into diff, so the loop always walks the whole string instead of stopping at
        /// the first difference.
        /// </summary>
        private static bool SecureEquals(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// MD5 hex in lowercase, 32 digits; BuildExpected uppercases it and uses only the first
        /// eight.
        /// </summary>
        private static string Digest(string input) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLower();
    }
}
