using System;
using System.Collections.Generic;
using System.Text;

namespace CmdLineCommon
{
    /// <summary>
    /// The command line parameters: "/name" or "/name:value", names compared case-insensitively.
    /// </summary>
    public class Params
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Params(string[] args)
        {
            foreach (string raw in args)
            {
                string arg = raw.Trim();
                if (!arg.StartsWith("/"))
                    continue;

                int colon = arg.IndexOf(':');
                if (colon < 0)
                    m_values[arg.Substring(1)] = null;
                else
                    m_values[arg.Substring(1, colon - 1)] = arg.Substring(colon + 1);
            }
        }

        /// <summary>
        /// True when the parameter was given with a value (/name:value)
        /// </summary>
        public bool HasParameter(string name)
        {
            return m_values.TryGetValue(name, out string value) && value != null;
        }

        /// <summary>
        /// True when the parameter was given, with or without a value
        /// </summary>
        public bool HasSimpleParam(string name)
        {
            return m_values.ContainsKey(name);
        }

        public string FetchParamValue(string name)
        {
            return m_values.TryGetValue(name, out string value) && value != null ? value : string.Empty;
        }

        /// <summary>
        /// Decodes a Base64 parameter holding UTF-8 text
        /// </summary>
        public string DecodeParam(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value.Trim()));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }
    }
}
