/*
 * Checks that SafeDeserialize returns the list for valid JSON and, for truncated JSON, a failure
 * whose error is exactly the message JsonConvert throws for the same text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;

namespace ZenveVia.Common.Tools.Tests
{
    public class JsonSafeConvertTests
    {
        [Fact]
        public void DeserializesOrFailsWithTheParserMessage()
        {
            Assert.Equal(new[] { 1, 2 }, JsonSafeConvert.SafeDeserialize<List<int>>("[1,2]").Value);

            var broken = JsonSafeConvert.SafeDeserialize<List<int>>("[1,");

            Assert.True(broken.IsFailure);
            Assert.Equal(Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<List<int>>("[1,")).Message, broken.Error);
        }
    }
}
