/*
 * Holds the application's version string as a compile-time constant.
 */
namespace Pelnenex
{
    internal static class BuildInfo
    {
        public const string Version = "1.0.0";
    }
}
