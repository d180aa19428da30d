/*
 * Mutable progress state that ProgressUtils.DisplayProgress prints as counts, a percentage and
 * operation text.
 */
namespace CmdLineCommon
{
    public class ProgressInfo
    {
        public int TotalTasks { get; set; }
        public int FinishedTasks { get; set; }
        public int ProgressValue { get; set; }
        public string Operation { get; set; }
        public string SecondaryOperation { get; set; }
    }
}
