/*
 * Holds three string values, each exposed through a property that reads and writes its own backing
 * field directly, with no checks, conversion or shared state.
 */
namespace DLibM 
{
    public class W3CTags
    {
        /// <summary>
        /// Each field stays null until its setter runs, so callers reading any property must handle
        /// null.
        /// </summary>
        string _version;
        string _software;
        string _fileName;

        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        public string Software
        {
            get
            {
                return _software;
            }
            set
            {
                _software = value;
            }
        }

        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }

    }
}
