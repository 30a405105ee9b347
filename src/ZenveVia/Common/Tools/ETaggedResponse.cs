/*
 * Pairs a value with an entity tag and a changed flag. New builds changed responses, while
 * NotModified is the empty case with no tag or value.
 */
namespace ZenveVia.Common.Tools
{
    public static class ETaggedResponse
    {
        public static ETaggedResponse<T> New<T>(string eTag, T value) => new ETaggedResponse<T>(modified: true, eTag, value);
    }

    public class ETaggedResponse<T>
    {
        /// <summary>
        /// One shared instance per T, so comparing by reference against it identifies an unchanged
        /// response.
        /// </summary>
        public static readonly ETaggedResponse<T> NotModified = new ETaggedResponse<T>(
          modified: false,
          null,
          default(T));

        public bool Modified { get; }
        public string ETag { get; }
        public T Value { get; }

        public ETaggedResponse(bool modified, string eTag, T value)
        {
            Modified = modified;
            ETag = eTag;
            Value = value;
        }
    }
}
