using System;

namespace Encryption
{
    public static class EncryptionApi
    {
        public static void InitializeAnonDecryption(string password) { throw new NotImplementedException("issue 6"); }
        public static string DecryptStringForAnon(string value) { throw new NotImplementedException("issue 6"); }
    }
}
