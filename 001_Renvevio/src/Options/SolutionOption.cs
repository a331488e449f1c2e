/*
 * Holds the configured solutions; the array is null when none are present.
 */
namespace Renvevio.Options
{
    public class SolutionOption
    {
        public Solution[]? Solutions { get; set; }
    }
}
