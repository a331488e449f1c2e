using System;

namespace WebApplication.Exceptions
{
    /// <summary>
    /// The token lacks the console scope.
    /// </summary>
    public class ConsoleException : Exception
    {
        public ConsoleException(string message) : base(message)
        {
        }
    }
}
