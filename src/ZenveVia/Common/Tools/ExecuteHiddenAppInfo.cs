using System;
using System.Collections.Generic;

namespace ZenveVia.Common.Tools
{
    public class ExecuteHiddenAppInfo
    {
        public ExecuteHiddenAppInfo(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; set; }

        public string Arguments { get; set; }

        /// <summary>Arguments passed one by one, as given, in place of <see cref="Arguments"/>.</summary>
        public IEnumerable<string> ArgumentList { get; set; }

        public TimeSpan Timeout { get; set; } = System.Threading.Timeout.InfiniteTimeSpan;

        /// <summary>Characters of output kept at most; 0 keeps all.</summary>
        public int OutputSizeLimit { get; set; }
    }
}
