namespace selmcrmi.DbStructure
{
    /// <summary>
    /// Describes a log table of the older versions (only Processor's unused GetTableInfo names it)
    /// </summary>
    public class LogTableInfo
    {
    }
}
