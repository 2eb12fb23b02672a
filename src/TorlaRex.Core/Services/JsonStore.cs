using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Reads and writes the small JSON files in the reader's data folder.
    /// </summary>
    internal static class JsonStore
    {
        /// <summary>
        /// Shared by every load and save; indented output keeps the files readable by hand.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Reads a value from a file.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="filePath">The file.</param>
        /// <returns>The stored value, or a new one when there is no file.</returns>
        public static T Load<T>(string filePath)
            where T : new()
        {
            // A file holding the JSON literal null also yields a new value. Malformed JSON throws
            // and is not caught here.
            return File.Exists(filePath)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(filePath), Options) ?? new T()
                : new T();
        }

        /// <summary>
        /// Writes a value to a file, creating its folder.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="filePath">The file.</param>
        /// <param name="value">The value.</param>
        /// <returns>A task that completes when the file is written.</returns>
        public static async Task SaveAsync<T>(string filePath, T value)
        {
            // The path always has a folder part here; CreateDirectory does nothing when it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // Replaces the whole file; there is no merge with its previous content.
            await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(value, Options)).ConfigureAwait(false);
        }
    }
}
