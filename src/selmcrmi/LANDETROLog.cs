namespace selmcrmi
{
    /// <summary>
    /// The logger under the name Program and the exporter call it by
    /// </summary>
    public class LANDETROLog : DLib.Common.Logging.GFILog
    {
    }
}
