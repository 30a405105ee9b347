using System;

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

        public TimeSpan Timeout { get; set; } = System.Threading.Timeout.InfiniteTimeSpan;

        /// <summary>Characters of output kept at most; 0 keeps all.</summary>
        public int OutputSizeLimit { get; set; }
    }
}
