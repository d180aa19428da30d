using System;

namespace DLib.Misc
{
    public class DBaseMgr
    {
        public static DLib.DBase GetMainDBase() { throw new NotImplementedException("issue 6"); }
        public static DLib.DBase GetMainDBase(string path, string name) { throw new NotImplementedException("issue 6"); }
    }
}
