/*
 * Stores a Base64 SHA-256 hash of the password under HKLM and checks typed passwords against it.
 * PasswordProtected and ValidatePassword read the registry again on every call. UpdatePassword
 * chains two PasswordPrompt dialogs. It asks for the current password only when a hash already
 * exists, and it writes the new hash last, so a cancel or a wrong current password leaves the
 * stored value unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CCLockEject
{
    /// <summary>
    /// Keeps a SHA-256 hash of the password, never the password, in the machine-wide registry: every
    /// instance reads it and the elevated instance writes it.
    /// </summary>
    class PasswordManager
    {
        private const string KeyName = @"SOFTWARE\CCLockEject";
        private const string ValueName = "PasswordHash";

        public bool PasswordProtected()
        {
            return StoredHash() != null;
        }

        public bool ValidatePassword(string password)
        {
            // With no stored hash, StoredHash gives null and Hash never does, so every password is
            // rejected.
            return StoredHash() == Hash(password);
        }

        /// <summary>
        /// Asks for the current password when one is set, then for the new one, and stores it.
        /// </summary>
        public STATUS UpdatePassword()
        {
            if (PasswordProtected())
            {
                using (PasswordPrompt current = new PasswordPrompt { Text = "Current Password" })
                {
                    if (current.ShowDialog() != DialogResult.OK)
                    {
                        return STATUS.CANCEL;
                    }
                    if (!ValidatePassword(current.Password))
                    {
                        return STATUS.PASSWORD_INVALID;
                    }
                }
            }

            using (PasswordPrompt updated = new PasswordPrompt { Text = "New Password" })
            {
                if (updated.ShowDialog() != DialogResult.OK)
                {
                    return STATUS.CANCEL;
                }
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
                    {
                        // Writing under HKLM needs the rights the elevated instance runs with; the
                        // catch turns any failure, such as denied access, into PASSWORD_FAILURE.
                        key.SetValue(ValueName, Hash(updated.Password));
                    }
                }
                catch
                {
                    return STATUS.PASSWORD_FAILURE;
                }
            }
            return STATUS.PASSWORD_SUCCESS;
        }

        private static string StoredHash()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
            {
                // A missing key and a value that is not a string both count as no password.
                return key == null ? null : key.GetValue(ValueName) as string;
            }
        }

        private static string Hash(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // An empty password still hashes to a non-empty string, so setting an empty
                // password still leaves the store protected.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }
    }
}
