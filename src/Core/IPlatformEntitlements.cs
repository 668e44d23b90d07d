namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// What the user is entitled to on the platform.
    /// </summary>
    public interface IPlatformEntitlements
    {
    }
}
