// Stand-in for Telerik UI for Blazor: its service registration.
namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Stand-in for Telerik's service registration: its plain-HTML components need no services.
    /// </summary>
    public static class TelerikServiceCollectionExtensions
    {
        /// <summary>
        /// Registers nothing, unlike Telerik's version.
        /// </summary>
        public static IServiceCollection AddTelerikBlazor(this IServiceCollection services) => services;
    }
}
