/*
 * Compile-time constants giving this build's flavor and its AIEnabled and AIMetadata settings.
 */
namespace Stencil
{
    /// <summary>Compile-time build identity.</summary>
    public static class BuildFeatures
    {
        public const bool AIEnabled = false;
        public const string Flavor = "standard";
        public const string AIMetadata = "false";
    }
}
