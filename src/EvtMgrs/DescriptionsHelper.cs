using System;
using System.Collections.Generic;
using DLib.v2;

namespace EvtMgrs
{
    public static class DescriptionsHelper
    {
        public class DescriptionInfo
        {
            public string Description { get; set; }
            public string OSVersion { get; set; }
        }

        public static void UpdateDescriptionCache(ref Dictionary<int, DescriptionInfo> cache, DTable table, ref long lastCount) { throw new NotImplementedException("issue 10"); }
        public static string FormatDescription(string description, string osVersion, DataRow row) { throw new NotImplementedException("issue 10"); }
    }
}
