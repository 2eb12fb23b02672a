namespace TorlaRex.Services;

/// <summary>
/// Carries one-time state between process entry points and the Blazor document view.
/// </summary>
/// <remarks>
/// Kept as a service rather than settings so the startup parameters never
/// leak into application settings storage.
/// </remarks>
public sealed class DocumentSession
{
    /// <summary>
    /// Gets or sets the file supplied on the command line, if any.
    /// </summary>
    /// <value>The item specified on the command line.</value>
    public string? InitialFilePath { get; set; }

    /// <summary>
    /// Gets a value indicating whether a self test run was requested.
    /// </summary>
    /// <value>A value indicating whether a self test run was requested.</value>
    public bool IsSelfTest { get; set; }

    /// <summary>
    /// Gets the completion source for self test results.
    /// </summary>
    /// <value>The TaskCompletionSource.</value>
    public TaskCompletionSource<string> SelfTestResult { get; }
        = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Occurs when the presented view must repaint itself.
    /// </summary>
    public event EventHandler? RepaintRequested;

    /// <summary>
    /// Requests the view to repaint itself.
    /// </summary>
    public void RequestRepaint() => RepaintRequested?.Invoke(this, EventArgs.Empty);
}
