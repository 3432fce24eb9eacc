using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MythrilBrowser
{
    internal sealed class PasswordEntry
    {
        public string Id { get; set; } = "";
        public string Site { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }

    /// <summary>Saved logins, kept DPAPI-protected on disk like the account vault.</summary>
    internal sealed class PasswordVault
    {
        private readonly string _path;
        private List<PasswordEntry> _entries = new();

        public PasswordVault(string dataDir)
        {
            _path = Path.Combine(dataDir, "passwords.dat");
            foreach (var candidate in new[] { _path, _path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    var plain = SecurityVault.UnprotectLocalBytes(File.ReadAllBytes(candidate));
                    _entries = JsonSerializer.Deserialize<List<PasswordEntry>>(Encoding.UTF8.GetString(plain)) ?? new();
                    return;
                }
                catch (Exception ex)
                {
                    MythrilLog.Warn("PasswordVault", $"Load failed ({Path.GetFileName(candidate)})", ex);
                }
            }
        }

        public IReadOnlyList<PasswordEntry> GetAll() => _entries.ToList();

        /// <summary>The same site and username (ignoring case) updates the password.</summary>
        public void AddOrUpdate(string site, string username, string password)
        {
            var entry = _entries.FirstOrDefault(e => string.Equals(e.Site, site, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Username, username, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                _entries.Add(entry = new PasswordEntry { Id = Guid.NewGuid().ToString("N"), Site = site, Username = username });
            entry.Password = password;
            Save();
        }

        public void Remove(string id)
        {
            if (_entries.RemoveAll(e => e.Id == id) > 0) Save();
        }

        /// <summary>20 random characters with at least one upper, lower, digit and symbol.</summary>
        public static string GenerateStrongPassword()
        {
            string[] sets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!@#$%^&*-_=+?" };
            var all = string.Concat(sets);
            var chars = new char[20];
            for (int i = 0; i < chars.Length; i++)
            {
                var set = i < sets.Length ? sets[i] : all;
                chars[i] = set[RandomInt(set.Length)];
            }
            // Shuffle so the required classes are not always first.
            for (int i = chars.Length - 1; i > 0; i--)
            {
                int j = RandomInt(i + 1);
                (chars[i], chars[j]) = (chars[j], chars[i]);
            }
            return new string(chars);
        }

        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private static int RandomInt(int max)
        {
            var buf = new byte[4];
            Rng.GetBytes(buf);
            return (int)(BitConverter.ToUInt32(buf, 0) % (uint)max);
        }

        private void Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(_entries);
                AtomicStorage.WriteBytes(_path, SecurityVault.ProtectLocalBytes(Encoding.UTF8.GetBytes(json)));
            }
            catch (Exception ex)
            {
                MythrilLog.Error("PasswordVault", "Save failed", ex);
            }
        }
    }
}
