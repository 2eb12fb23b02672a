// Compile-only stand-in for Microsoft.AspNetCore.Components.WebView.Wpf (not served here): the members that
// App and MainWindow use, so the WPF program builds where it is not on Windows. WPF can't run here, so it shows nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    public class BlazorWebView : Control
    {
        public string? HostPage { get; set; }

        public ObservableCollection<RootComponent> RootComponents { get; } = new ObservableCollection<RootComponent>();

        public IServiceProvider? Services { get; set; }

#pragma warning disable CS0067 // Raised by the real control once WebView2 runs.
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        public event EventHandler<UrlLoadingEventArgs>? UrlLoading;
#pragma warning restore CS0067
    }

    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }
    }

    public class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public WebView2 WebView { get; } = new WebView2();
    }
}

namespace Microsoft.AspNetCore.Components.WebView
{
    public class UrlLoadingEventArgs : EventArgs
    {
        public Uri? Url { get; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
    }
}
