/*
 * Stores and checks the owner password. The password first goes through Utilities.MD5, then
 * through PBKDF2 with a fresh random salt, and the Base64 result is saved through Settings.
 * Validation reads that setting back, applies the same MD5 step and recomputes PBKDF2 with the
 * stored salt. Both paths must use the same pre-hash and iteration count, or no saved password
 * will match.
 */
using System;
using System.Security.Cryptography;

namespace Common
{
    public class AuthenticationManager
    {
        public static AuthenticationManager Instance { get; } = new AuthenticationManager();

        private AuthenticationManager()
        {
        }

        public void SaveOwnerPassword(string password)
        {
            string hashedPassword = HashPassword(Utilities.MD5(password));
            Settings.SaveSetting(Settings.SettingsType.OwnerPassword, hashedPassword);
        }

        public bool ValidateOwnerPassword(string password)
        {
            Settings settings = new Settings();
            object settingValue = settings.GetSetting(Settings.SettingsType.OwnerPassword);
            string hashedPassword = Utilities.MD5(password);
            return ValidatePassword(hashedPassword, (string)settingValue);
        }

        private string HashPassword(string password)
        {
            byte[] salt;
            new RNGCryptoServiceProvider().GetBytes(salt = new byte[16]);
            var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000);
            byte[] hash = pbkdf2.GetBytes(20);
            // The layout is 16 salt bytes followed by 20 hash bytes, 36 in all, and
            // ValidatePassword splits it at offset 16.
            byte[] saltedPasswordHash = new byte[36];
            Array.Copy(salt, 0, saltedPasswordHash, 0, 16);
            Array.Copy(hash, 0, saltedPasswordHash, 16, 20);

            return Convert.ToBase64String(saltedPasswordHash);
        }

        private bool ValidatePassword(string password, string savedPasswordHash)
        {
            byte[] saltedPasswordHash = Convert.FromBase64String(savedPasswordHash);
            byte[] salt = new byte[16];
            Array.Copy(saltedPasswordHash, 0, salt, 0, 16);
            var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000);
            byte[] hash = pbkdf2.GetBytes(20);
            // The comparison returns at the first byte that differs.
            for (int i = 0; i < 20; i++)
                if (saltedPasswordHash[i + 16] != hash[i])
                    return false;
            return true;
        }
    }
}
