namespace MSSqlConnector
{
    /// <summary>
    /// Where and how to log in to a SQL Server instance
    /// </summary>
    public class ConnectionInfo
    {
        public string ServerInstance { get; set; }
        public bool UseWindowsAuthentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
