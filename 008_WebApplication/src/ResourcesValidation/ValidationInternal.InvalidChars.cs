namespace WebApplication.ResourcesValidation
{
    internal static partial class ValidationInternal
    {
        /// <summary>
        /// True when s holds none of the symbols. An empty or null s is not valid, so an empty name
        /// reports both its empty and its special-character message.
        /// </summary>
        public static bool NoInvalidCharSymbol(string s, char[] symbols)
        {
            return !string.IsNullOrEmpty(s) && s.IndexOfAny(symbols) < 0;
        }
    }
}
