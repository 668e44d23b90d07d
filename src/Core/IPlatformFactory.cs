using System.Threading.Tasks;

namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// Creates and initializes a platform.
    /// </summary>
    public interface IPlatformFactory
    {
        Task<IPlatform> CreateAsync(PlatformInitParams initParams);
    }
}
