using System;

namespace Dalnonix.Cms.Preview1.IsolatedApi
{
    /// <summary>
    /// Custom service provider that resolves the API service's own service registrations first and otherwise
    /// falls back to the services registered in the host, due to not being able to merge two Service Collections.
    /// </summary>
    internal sealed class IsolatedApiServiceProvider : IServiceProvider
    {
        private readonly IServiceProvider _apiServices;
        private readonly IServiceProvider _hostServices;

        public IsolatedApiServiceProvider(IServiceProvider apiServices, IServiceProvider hostServices)
        {
            _apiServices = apiServices ?? throw new ArgumentNullException(nameof(apiServices));
            _hostServices = hostServices ?? throw new ArgumentNullException(nameof(hostServices));
        }

        /// <summary>
        /// An API registration shadows a host one of the same type. The host is asked only when the
        /// API side gives null, and null from both means neither side has it.
        /// </summary>
        public object? GetService(Type serviceType)
        {
            return _apiServices.GetService(serviceType) ?? _hostServices.GetService(serviceType);
        }
    }
}
