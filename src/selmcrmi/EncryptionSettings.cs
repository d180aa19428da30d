/*
 * Reads the anonymization flag and the two passwords from Config.Settings.Encryption, and turns a
 * missing password into an empty string. ComposePasswords joins two passwords by plain
 * concatenation, so "ab" and "cd" give "abcd".
 */
namespace selmcrmi
{
    public static class EncryptionSettings
    {
        public static bool AnonymizeData
        {
            get { return Config.Settings.Encryption.AnonymizeData; }
        }

        public static string Password1
        {
            get { return Config.Settings.Encryption.Password1 ?? string.Empty; }
        }

        public static string Password2
        {
            get { return Config.Settings.Encryption.Password2 ?? string.Empty; }
        }

        public static string ComposePasswords(string password1, string password2)
        {
            return password1 + password2;
        }
    }
}
