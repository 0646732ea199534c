/*
 * Exposes one shared object, usable as an identity-only marker key.
 */
namespace BooUpdater
{
    internal class BooUpdaterAnnotations
    {
        public static object SourceLocationFixFailure = new object();
    }
}
