using System;

namespace WebApplication.Exceptions
{
    /// <summary>
    /// The token has no live profile; Index is the profile key that was looked up.
    /// </summary>
    public class TokenException : Exception
    {
        public TokenException(string message) : base(message)
        {
        }

        public string Index { get; set; }
    }
}
