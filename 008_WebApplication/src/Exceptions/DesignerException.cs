using System;

namespace WebApplication.Exceptions
{
    /// <summary>
    /// The token lacks the designer scope.
    /// </summary>
    public class DesignerException : Exception
    {
        public DesignerException(string message) : base(message)
        {
        }
    }
}
