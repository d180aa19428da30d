namespace selmcrmi.DbConnections
{
    /// <summary>
    /// A file storage or a SQL Server connection of the settings
    /// </summary>
    public class DbConnInfo
    {
        public string Path { get; set; }
        public string DbName { get; set; }
        public bool EncryptDb { get; set; }
        public string EncryptionPassword { get; set; }
        public int RotateSizeMB { get; set; }

        public string Server { get; set; }
        public bool UseWinAuth { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
