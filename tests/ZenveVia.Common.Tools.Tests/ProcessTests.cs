using System;
using System.Linq;
using Xunit;

namespace ZenveVia.Common.Tools.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void ExeRunnerRunCollectsOutputAndErrorLinesOfACompletedProcess()
        {
            var result = new ExeRunner().Run("/bin/sh", new[] { "-c", "\"echo out; echo err >&2; exit 3\"" }, TimeSpan.FromSeconds(30));

            Assert.True(result.IsSuccess);
            Assert.Contains(result.Value, e => e.Kind == ProcessOutputEntryKind.Output && e.Text == "out");
            Assert.Contains(result.Value, e => e.Kind == ProcessOutputEntryKind.Error && e.Text == "err");

            var missing = new ExeRunner().Run("/no/such/program", Array.Empty<string>(), TimeSpan.FromSeconds(30));

            Assert.True(missing.IsFailure);
            Assert.Equal(ProcessOutputEntryKind.Exception, missing.Error.Single().Kind);
        }
    }
}
