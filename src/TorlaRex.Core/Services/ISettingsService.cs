using System.Threading.Tasks;
using TorlaRex.Core.Models;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Holds the user's settings and stores them.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Always the same instance; change it in place, then save.
        /// </summary>
        UserSettingsModel Current { get; }

        void Save();

        Task SaveAsync();
    }
}
