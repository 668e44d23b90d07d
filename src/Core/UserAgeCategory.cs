/*
 * Age categories a platform can report; only Unknown is defined.
 */
namespace SolmeNex.Platform.Core
{
    public enum UserAgeCategory
    {
        Unknown,
    }
}
