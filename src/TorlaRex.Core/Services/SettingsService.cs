using System.IO;
using System.Threading.Tasks;
using TorlaRex.Core.Models;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Keeps the user's settings in settings.json in the data folder.
    /// </summary>
    public sealed class SettingsService : ISettingsService
    {
        /// <summary>
        /// Two instances on the same folder each write their own copy, so the last save wins.
        /// </summary>
        private readonly string _filePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsService" /> class on the reader's data folder.
        /// </summary>
        public SettingsService()
            : this(AppPaths.DataDirectory)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsService" /> class.
        /// </summary>
        /// <param name="directory">The folder that holds the settings file.</param>
        public SettingsService(string directory)
        {
            _filePath = Path.Combine(directory, "settings.json");
            // A missing file gives the model defaults: contents shown, files watched, 16 px, Light
            // theme.
            Current = JsonStore.Load<UserSettingsModel>(_filePath);
        }

        /// <inheritdoc />
        public UserSettingsModel Current { get; }

        /// <inheritdoc />
        public void Save() => SaveAsync().GetAwaiter().GetResult();

        /// <inheritdoc />
        public Task SaveAsync() => JsonStore.SaveAsync(_filePath, Current);
    }
}
