/*
 * Short date pattern whose quoted slashes stay literal in every culture.
 */
namespace selmcrmi
{
    public static class FormatUtils
    {
        public static string DateFormatShort
        {
            get { return "yyyy'/'MM'/'dd"; }
        }
    }
}
