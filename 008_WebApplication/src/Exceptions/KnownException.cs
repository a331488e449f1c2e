using System;

namespace Renvevio.Exceptions
{
    /// <summary>
    /// An error whose message is meant for the user, raised by the named operation (e.g. "login").
    /// </summary>
    public class KnownException : Exception
    {
        public KnownException(string message, string method) : base(message)
        {
            Method = method;
        }

        public string Method { get; }
    }
}
