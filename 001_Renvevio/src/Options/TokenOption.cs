/*
 * Holds an optional map key that may be null.
 */
namespace Renvevio.Options
{
    public class TokenOption
    {
        public string? MapKey { get; set; }
    }
}
