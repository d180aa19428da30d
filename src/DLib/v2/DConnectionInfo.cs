/*
 * Settings for opening a v2 DBase; Encrypted only affects creating a missing database, while
 * Password is also checked against an existing encrypted one.
 */
namespace DLib.v2
{
    public class DConnectionInfo
    {
        public DConnectionInfo(string path, string name, bool encrypted, string password)
        {
            Path = path;
            Name = name;
            Encrypted = encrypted;
            Password = password;
        }

        public string Path { get; private set; }
        public string Name { get; private set; }
        public bool Encrypted { get; private set; }
        public string Password { get; private set; }
    }
}
