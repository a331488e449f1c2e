/*
 * Holds lowercase string constants for entity kinds such as template, sheet and role; as consts,
 * they are copied into each compiled caller.
 */
namespace Renvevio.Resources
{
    public static class ConstantsValue
    {
        public const string Category = "category";
        public const string Template = "template";
        public const string Strategy = "strategy";
        public const string Chart = "chart";
        public const string Sheet = "sheet";
        public const string Field = "field";
        public const string Role = "role";
    }
}
