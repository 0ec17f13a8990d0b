using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Dalnonix.Cms.Preview1.IsolatedApi;

/// <summary>
/// Forces the current host application to ignore controllers that aren't within the same assembly as <typeparamref name="TApiAssemblyType"/>.
/// </summary>
/// <typeparam name="TApiAssemblyType">All controllers in the same assembly as this type will be picked up. Others will be ignored.</typeparam>
internal sealed class InternalApiControllerFeatureProvider<TApiAssemblyType> : ControllerFeatureProvider
{
    /// <inheritdoc />
    protected override bool IsController(TypeInfo typeInfo)
    {
        // Same shape rules as the default controller check: only concrete, top-level, closed
        // classes qualify.
        if (!typeInfo.IsClass || typeInfo.IsAbstract || typeInfo.IsNested || typeInfo.ContainsGenericParameters)
        {
            return false;
        }

        // Both conditions are required: [ApiController] and the assembly of TApiAssemblyType. A
        // name ending in Controller is not enough.
        return typeInfo.Assembly == typeof(TApiAssemblyType).Assembly && typeInfo.IsDefined(typeof(ApiControllerAttribute));
    }
}
