// Stand-in for Telerik UI for Blazor: the notification types and theme colours the Viewer uses.
namespace Telerik.Blazor.Components
{
    /// <summary>
    /// One message for <see cref="TelerikNotification" />.
    /// </summary>
    public class NotificationModel
    {
        public string? Text { get; set; }

        public string? ThemeColor { get; set; }

        public int CloseAfter { get; set; }

        public bool Closable { get; set; }
    }

    public enum NotificationHorizontalPosition
    {
        Left,
        Center,
        Right,
    }

    public enum NotificationVerticalPosition
    {
        Top,
        Bottom,
    }

    public static class ThemeConstants
    {
        public static class Notification
        {
            public static class ThemeColor
            {
                public const string Success = "success";
                public const string Warning = "warning";
                public const string Error = "error";
            }
        }
    }
}
