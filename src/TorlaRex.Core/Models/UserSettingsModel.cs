namespace TorlaRex.Core.Models
{
    /// <summary>
    /// The user's settings, kept between runs.
    /// </summary>
    public sealed class UserSettingsModel
    {
        /// <summary>
        /// Gets or sets a value indicating whether the table of contents is shown.
        /// </summary>
        public bool ShowTableOfContents { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the document reloads when its file changes.
        /// </summary>
        public bool WatchFileChanges { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the window always opens maximised.
        /// </summary>
        public bool OpenMaximized { get; set; }

        /// <summary>
        /// Gets or sets the font size of the document in pixels.
        /// </summary>
        public int FontSizePx { get; set; } = 16;

        /// <summary>
        /// Gets or sets the theme, Light or Dark.
        /// </summary>
        public string Theme { get; set; } = "Light";

        /// <summary>
        /// Gets or sets the width of the window when it was last closed in its normal state.
        /// </summary>
        public double WindowWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of the window when it was last closed in its normal state.
        /// </summary>
        public double WindowHeight { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the window was maximised when it was last closed.
        /// </summary>
        public bool WindowMaximized { get; set; }
    }
}
