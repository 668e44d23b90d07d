using System.Threading.Tasks;

namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// Initialization, called once by the platform's factory.
    /// </summary>
    public interface IPlatformInternal
    {
        Task InitializeAsync(PlatformInitParams initParams);
    }
}
