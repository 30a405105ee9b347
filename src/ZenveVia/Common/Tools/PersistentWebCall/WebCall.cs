/*
 * An immutable description of one HTTP call: URL, method, JSON body, a key and a try count, with
 * DataContract names for serialising.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;

namespace ZenveVia.Common.Tools.PersistentWebCall
{
    [DataContract]
    public class WebCall
    {
        [DataMember(Name = "url")]
        public string Url { get; private set; }

        [DataMember(Name = "method")]
        public HttpMethod Method { get; private set; }

        [DataMember(Name = "json")]
        public string Json { get; private set; }

        [DataMember(Name = "key")]
        public Guid Key { get; private set; }

        [DataMember(Name = "timesTried")]
        public int TimesTried { get; private set; }

        internal WebCall(string url, HttpMethod method, string json, int timesTried) : this(url, method, json, timesTried, Guid.NewGuid())
        {
        }

        /// <summary>
        /// The only constructor that keeps a given key instead of generating a new one.
        /// </summary>
        internal WebCall(string url, HttpMethod method, string json, int timesTried, Guid key)
        {
            Url = url;
            Method = method;
            Json = json;
            TimesTried = timesTried;
            Key = key;
        }

        public WebCall(string url, HttpMethod method, string json) : this(url, method, json, 0)
        {
        }


        /// <summary>
        /// Returns a copy with TimesTried one higher. The copy gets a new Key from Guid.NewGuid, so
        /// a key belongs to one queued attempt rather than to the call across its retries.
        /// </summary>
        public static WebCall IncreaseTimesTried(WebCall webCall)
        {
            return new WebCall(webCall.Url, webCall.Method, webCall.Json, webCall.TimesTried + 1);
        }
    }
}
