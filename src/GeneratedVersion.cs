/*
 * Holds the add-on's version string as a compile-time constant.
 */
namespace GetondabarMod
{
    internal static class GeneratedVersion
    {
        public const string Value = "0.2.1";
    }
}
