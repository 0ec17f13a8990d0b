/*
 * Registers token services and configures authentication and authorization for three kinds of
 * caller. Requests without a usable bearer token go to a fallback handler. Tokens this service
 * issued are validated against its own signing keys. Tokens from each configured OpenID Connect
 * authority are validated against that authority. A policy scheme is the default and picks among
 * these for each request by reading the token's issuer without validating it.
 * ConfigureAuthentication reads its settings and the signing provider from hostServices, so they
 * must already be registered there.
 */
using System;
using System.Linq;
using EPiServer.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Preview1.Security;

namespace Dalnonix.Cms.Preview1.Security
{
    internal static class SecurityServiceCollectionExtensions
    {
        public static IServiceCollection AddTokenServices(this IServiceCollection services)
        {
            // Each TryAdd keeps a provider that the host registered earlier.
            services.TryAddSingleton<IOauthClientProvider, DefaultOauthClientProvider>();
            services.TryAddSingleton<ISigningCredentialsProvider, DefaultSigningCredentialsProvider>();
            services.TryAddSingleton<ITokenProvider, DefaultTokenProvider>();
            services.TryAddSingleton<ITokenIdentityProvider, DefaultTokenIdentityProvider>();
            return services;
        }

        public static IServiceCollection ConfigureAuthentication(this IServiceCollection services, IServiceProvider hostServices, bool isDevelopment)
        {
            var serviceOptions = hostServices.GetRequiredService<IOptions<CmsServiceOptions>>().Value;
            // Taken from hostServices rather than from the collection being built, so it must be
            // resolvable there when this method runs.
            var signingCredentialsProvider = hostServices.GetRequiredService<ISigningCredentialsProvider>();

            services.AddAuthorization(options =>
            {
                // The default policy, used by Authorize attributes that name no policy, accepts a
                // user authenticated by the fallback scheme, the self-issued JWT scheme or any
                // OpenID Connect scheme. Authorities are de-duplicated so that each gives one
                // scheme name.
                options.DefaultPolicy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .AddAuthenticationSchemes(SecurityDefaults.FallbackScheme)
                    .AddAuthenticationSchemes(SecurityDefaults.OauthJwtScheme)
                    .AddAuthenticationSchemes(serviceOptions.OpenIDConnectClients
                        .DistinctBy(x => x.Authority)
                        .Select(SecurityDefaults.OpenIDConnectScheme)
                        .ToArray()
                    )
                    .Build();

                // The fallback policy covers endpoints with no authorization metadata. It names no
                // schemes, so it requires a user authenticated through the default policy scheme.
                options.FallbackPolicy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .Build();

                var cmsPolicyOptions = hostServices.GetRequiredService<IOptions<CmsPolicyOptions>>();
                options.AddPolicy(SecurityDefaults.CmsAdminPolicy, builder =>
                {
                    // Default (inherited) authentication schemes
                    builder.AddAuthenticationSchemes(options.DefaultPolicy.AuthenticationSchemes.ToArray());

                    // When no admin roles are configured, the requirement falls back to the single
                    // role CmsAdmins.
                    builder.AddRequirements(new CmsAdminRolesAuthorizationRequirement(
                        cmsPolicyOptions.Value.AdminRoles ?? new[] { "CmsAdmins" }));
                });
            });

            // The policy scheme added below is the default, so plain authentication goes through
            // its selector.
            var authenticationBuilder = services.AddAuthentication(SecurityDefaults.AuthenticationScheme);

            // Receives requests that have no usable bearer token. Its options need no settings.
            authenticationBuilder.AddScheme<AuthenticationSchemeOptions, DefaultHandler>(SecurityDefaults.FallbackScheme, _ => { });
            authenticationBuilder.AddJwtBearer(SecurityDefaults.OauthJwtScheme, options =>
            {
                // Keeps JWT claim names as issued, so the NameClaimType and RoleClaimType below
                // match the token's own claim types.
                options.MapInboundClaims = false;

                // self-signed tokens
                options.TokenValidationParameters = new()
                {
                    IssuerSigningKeys = signingCredentialsProvider.GetSigningCredentials()
                        .Select(credentials => credentials.Key),
                    RequireSignedTokens = true,
                    ValidateAudience = true,
                    ValidateIssuer = true,
                    ValidateIssuerSigningKey = true,
                    ValidateLifetime = true,
                    ValidAudience = SecurityDefaults.OauthJwtAudience,
                    ValidIssuer = SecurityDefaults.OauthJwtIssuer,
                    NameClaimType = SecurityDefaults.NameClaimType,
                    RoleClaimType = SecurityDefaults.RoleClaimType,
                };
            });

            // Adds one bearer scheme per distinct authority. When clients share an authority,
            // DistinctBy keeps the first one, so two clients with audiences A and B give a single
            // scheme that only accepts A.
            foreach (var client in serviceOptions.OpenIDConnectClients.DistinctBy(x => x.Authority))
            {
                authenticationBuilder.AddJwtBearer(SecurityDefaults.OpenIDConnectScheme(client), options =>
                {
                    options.Authority = client.Authority;
                    options.Audience = client.Audience;

                    // The optional factory lets the host supply the HTTP handler used to fetch the
                    // authority's metadata and keys.
                    if (serviceOptions.GetBackchannelMessageHandler is not null)
                        options.BackchannelHttpHandler = serviceOptions.GetBackchannelMessageHandler();

                    // HTTPS metadata is required everywhere except development.
                    options.RequireHttpsMetadata = !isDevelopment;

                    // Signing keys come from the authority's metadata, so only the issuer,
                    // audience and lifetime are fixed here.
                    options.TokenValidationParameters = new()
                    {
                        RequireSignedTokens = true,
                        ValidateAudience = true,
                        ValidateIssuer = true,
                        ValidateIssuerSigningKey = true,
                        ValidateLifetime = true,
                        ValidAudience = client.Audience,
                        ValidIssuer = client.Authority,
                    };
                });
            }

            authenticationBuilder.AddPolicyScheme(SecurityDefaults.AuthenticationScheme, SecurityDefaults.AuthenticationScheme, options =>
            {
                options.ForwardDefaultSelector = ctx =>
                {
                    // A request with no Authorization header goes straight to the fallback scheme.
                    if (string.IsNullOrEmpty(ctx.Request.Headers.Authorization))
                        return SecurityDefaults.FallbackScheme;

                    var authenticationHeader = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(
                        ctx.Request.Headers.Authorization!);

                    // Only a Bearer scheme (matched case-sensitively) with a parameter the JWT
                    // handler can read is inspected. The token is read without validation purely
                    // to route by issuer, and the chosen scheme does the validation.
                    if (authenticationHeader.Scheme.Equals("Bearer", StringComparison.Ordinal) &&
                        DefaultTokenProvider.JwtSecurityTokenHandler.CanReadToken(authenticationHeader.Parameter))
                    {
                        var token = DefaultTokenProvider.JwtSecurityTokenHandler.ReadJwtToken(authenticationHeader.Parameter);
                        // A token whose issuer is this service's own issuer selects the
                        // self-signed scheme.
                        if (token.Issuer.Equals(SecurityDefaults.OauthJwtIssuer, StringComparison.Ordinal))
                            return SecurityDefaults.OauthJwtScheme;

                        // Otherwise the issuer must match a configured authority exactly. For
                        // example, a difference of one trailing slash finds no client, and the
                        // request falls back.
                        var client = serviceOptions.OpenIDConnectClients.FirstOrDefault(x =>
                            x.Authority.Equals(token.Issuer, StringComparison.Ordinal));

                        if (client is not null)
                            return SecurityDefaults.OpenIDConnectScheme(client);
                    }

                    // Other schemes such as Basic, tokens the handler cannot read, and unknown
                    // issuers all end at the fallback handler.
                    return SecurityDefaults.FallbackScheme;
                };
            });

            return services;
        }
    }
}
