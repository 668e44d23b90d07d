/*
 * Store platforms a platform can name; only Steam is defined.
 */
namespace SolmeNex.Platform.Core
{
    public enum Vendor
    {
        Steam,
    }
}
