/*
 * Extends the inner web host's builder context with the outer host's service provider, so API
 * service registrations can read host services alongside environment and configuration.
 */
using System;
using Microsoft.AspNetCore.Hosting;

namespace Dalnonix.Cms.Preview1.IsolatedApi
{
    internal sealed class IsolatedHostBuilderContext : WebHostBuilderContext
    {
        public IsolatedHostBuilderContext(WebHostBuilderContext outer, IServiceProvider hostServices)
        {
            HostingEnvironment = outer.HostingEnvironment;
            Configuration = outer.Configuration;

            HostApplicationServices = hostServices;
        }

        public IServiceProvider HostApplicationServices { get; set; }
    }
}
