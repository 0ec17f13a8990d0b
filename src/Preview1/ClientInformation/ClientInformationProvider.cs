/*
 * Turns a User-Agent string into a Client. Blank input gives Client.Unknown. Otherwise the first
 * two space-separated tokens are parsed as product tokens to find a name, a version and a .NET
 * marker.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;

namespace Dalnonix.Cms.Preview1.ClientInformation
{
    internal static class ClientInformationProvider
    {
        public static Client GetClientInformation(string? userAgent)
        {
            if (string.IsNullOrWhiteSpace(userAgent))
            {
                return Client.Unknown;
            }

            var name = Client.Unknown.Name;
            var type = Client.Unknown.Type;
            Version? version = null;

            // Only two tokens are read, and a later product token overwrites an earlier one. For
            // example, "Tool/1.2 (.NET)" gives name Tool, version 1.2 and type Dotnet. Tokens that
            // fail to parse are skipped.
            foreach (var part in userAgent.Split(' ').Take(2))
            {
                if (ProductInfoHeaderValue.TryParse(part, out var productInfoHeader))
                {
                    if (productInfoHeader.Product is { } product)
                    {
                        name = product.Name;
                        // A missing or unparsable version sets version back to null, even if an
                        // earlier token had set it.
                        Version.TryParse(product.Version, out version);
                    }

                    if (productInfoHeader.Comment is { } comment && string.Equals(".NET", comment.Trim('(', ')'), StringComparison.OrdinalIgnoreCase))
                    {
                        type = ClientType.Dotnet;
                    }
                }
            }
            return new Client
            {
                Name = name,
                Type = type,
                Version = version,
            };
        }
    }
}
