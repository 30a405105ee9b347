using System;
using System.Text;

namespace ZenveVia.Common.Tools
{
    public static class ExceptionExtensions
    {
        /// <summary>Type and message of the exception and of its inner exceptions, without stack traces.</summary>
        public static string ToStringWithoutStack(this Exception exception)
        {
            var builder = new StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (builder.Length > 0)
                {
                    builder.Append(" ---> ");
                }

                builder.Append(e.GetType().FullName).Append(": ").Append(e.Message);
            }

            return builder.ToString();
        }
    }
}
