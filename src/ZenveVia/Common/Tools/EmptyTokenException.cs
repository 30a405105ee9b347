/*
 * Exception for a missing user token, with a fixed message.
 */
using System;

namespace ZenveVia.Common.Tools
{
    public class EmptyTokenException : Exception
    {
        public EmptyTokenException() : base("User token is null")
        {

        }
    }
}
