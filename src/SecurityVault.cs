using System.Security.Cryptography;
using System.Text;

namespace MythrilBrowser
{
    /// <summary>Password hashing, TOTP (RFC 6238), recovery codes and DPAPI protection of local files.</summary>
    internal static class SecurityVault
    {
        private const int Pbkdf2Iterations = 210_000;
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        private static readonly byte[] LocalEntropy = Encoding.UTF8.GetBytes("Mythril.LocalVault.v1");

        public static (bool ok, string message) ValidatePasswordStrength(string? password)
        {
            string value = password ?? "";
            if (value.Length < 10 || !value.Any(char.IsUpper) || !value.Any(char.IsLower) || !value.Any(char.IsDigit))
                return (false, "Şifre en az 10 karakter olmalı; büyük harf, küçük harf ve rakam içermelidir.");
            return (true, "");
        }

        public static string HashPassword(string password)
        {
            byte[] salt = RandomBytes(16);
            byte[] hash = Pbkdf2(password, salt, Pbkdf2Iterations);
            return $"pbkdf2-sha256${Pbkdf2Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        public static bool VerifyPassword(string password, string? stored)
        {
            string[] parts = (stored ?? "").Split('$');
            if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out int iterations)) return false;
            try
            {
                byte[] expected = Convert.FromBase64String(parts[3]);
                byte[] actual = Pbkdf2(password, Convert.FromBase64String(parts[2]), iterations);
                return FixedTimeEquals(expected, actual);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static string GenerateTotpSecretBase32()
        {
            byte[] secret = RandomBytes(20);
            var sb = new StringBuilder();
            for (int bit = 0; bit < secret.Length * 8; bit += 5)
            {
                int value = 0;
                for (int i = 0; i < 5; i++)
                {
                    int b = bit + i;
                    value = (value << 1) | (b < secret.Length * 8 ? (secret[b / 8] >> (7 - b % 8)) & 1 : 0);
                }
                sb.Append(Base32Alphabet[value]);
            }
            return sb.ToString();
        }

        public static string BuildTotpUri(string email, string secretBase32) =>
            $"otpauth://totp/Mythril:{Uri.EscapeDataString(email)}?secret={secretBase32}&issuer=Mythril&algorithm=SHA1&digits=6&period=30";

        /// <summary>Accepts the code of the current 30-second step and of one step either side.</summary>
        public static bool VerifyTotp(string? secretBase32, string? code)
        {
            string clean = (code ?? "").Replace(" ", "").Trim();
            if (string.IsNullOrEmpty(secretBase32) || clean.Length != 6 || !clean.All(char.IsDigit)) return false;
            byte[] key = DecodeBase32(secretBase32!);
            long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            for (long s = step - 1; s <= step + 1; s++)
            {
                if (ComputeTotp(key, s) == clean) return true;
            }
            return false;
        }

        public static string ComputeTotp(byte[] key, long step)
        {
            byte[] counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            using var hmac = new HMACSHA1(key);
            byte[] hash = hmac.ComputeHash(counter);
            int offset = hash[^1] & 0x0F;
            int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % 1_000_000).ToString("D6");
        }

        public static byte[] DecodeBase32(string text)
        {
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in text.ToUpperInvariant().TrimEnd('='))
            {
                int value = Base32Alphabet.IndexOf(c);
                if (value < 0) continue;
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                    buffer &= (1 << bits) - 1;
                }
            }
            return bytes.ToArray();
        }

        public static List<string> GenerateRecoveryCodes()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var codes = new List<string>();
            for (int n = 0; n < 8; n++)
            {
                char[] chars = RandomBytes(10).Select(b => alphabet[b % alphabet.Length]).ToArray();
                codes.Add(new string(chars, 0, 5) + "-" + new string(chars, 5, 5));
            }
            return codes;
        }

        /// <summary>Dashes, spaces and case do not matter when a recovery code is typed.</summary>
        public static string HashRecoveryCode(string code)
        {
            string clean = new string((code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(clean)));
        }

        public static byte[] ProtectLocalBytes(byte[] plain) => ProtectedData.Protect(plain, LocalEntropy, DataProtectionScope.CurrentUser);

        public static byte[] UnprotectLocalBytes(byte[] protectedBytes) => ProtectedData.Unprotect(protectedBytes, LocalEntropy, DataProtectionScope.CurrentUser);

        private static byte[] Pbkdf2(string password, byte[] salt, int iterations)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            return kdf.GetBytes(32);
        }

        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(bytes);
            return bytes;
        }
    }
}
