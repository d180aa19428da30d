namespace GFILog
{
    /// <summary>
    /// The logger under the name Processor calls it by
    /// </summary>
    public class GFILog : DLib.Common.Logging.GFILog
    {
    }
}
