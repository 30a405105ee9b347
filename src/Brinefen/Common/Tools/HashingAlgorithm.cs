using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brinefen.Common.Tools
{
    /// <summary>
    /// These are all of the available hashing algorithms.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum HashingAlgorithm
    {
        CRC32, 
        MD5, 
        SHA1, 
        SHA256, 
        SHA384, 
        SHA512
    }
}
