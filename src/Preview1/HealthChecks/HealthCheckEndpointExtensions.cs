/*
 * Maps an anonymous health check endpoint and writes its report as JSON. A custom converter emits
 * the overall status, the duration, the API, service and CMS versions, and a per-check result
 * object holding each entry's data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;

using EPiServer;

namespace Dalnonix.Cms.Preview1.HealthChecks
{
    internal static class HealthCheckEndpointExtensions
    {
        /// <summary>
        /// Web defaults plus the report converter. The same options are passed to nested data
        /// serialization, so data values get the same casing rules.
        /// </summary>
        private static readonly JsonSerializerOptions HealthCheckJsonOptions =
            new(JsonSerializerDefaults.Web)
            {
                Converters = { new HealthReportConverter() }
            };

        public static IEndpointConventionBuilder MapApiHealthChecks(this IEndpointRouteBuilder endpoints)
        {
            // The route comes from ServiceInfo.HealthCheckSegment, and AllowAnonymous lets the
            // endpoint answer without authentication.
            return endpoints
                .MapHealthChecks(ServiceInfo.HealthCheckSegment,
                    new HealthCheckOptions
                    {
                        ResponseWriter = WriteHealthCheck
                    })
                .AllowAnonymous();
        }

        private static Task WriteHealthCheck(HttpContext context, HealthReport healthReport)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsJsonAsync(healthReport, HealthCheckJsonOptions, CancellationToken.None);
        }
    }

    /// <summary>
    /// A write-only converter producing, for example,
    /// {"status":"Healthy","statusDuration":12.5,"apiVersion":…,"results":{"db":{"status":"Healthy","description":null,"data":{}}}}.
    /// </summary>
    internal sealed class HealthReportConverter : JsonConverter<HealthReport>
    {
        /// <summary>
        /// Read once per process from this assembly's informational version attribute.
        /// </summary>
        private static readonly string ServiceVersion = typeof(HealthReportConverter).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

        private static readonly string CmsVersion = typeof(EPiServer.IContentRepository).Assembly
                                                        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                                        ?.InformationalVersion
                                                    ?? typeof(EPiServer.IContentRepository).Assembly.GetName()
                                                        .Version!
                                                        .ToString(3);

        public override void Write(Utf8JsonWriter writer, HealthReport value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("status", value.Status.ToString());
            // TotalMilliseconds is fractional, so the number can have decimals.
            writer.WriteNumber("statusDuration", value.TotalDuration.TotalMilliseconds);
            writer.WriteString("apiVersion", ServiceInfo.CombinedApiVersion);
            writer.WriteString("serviceVersion", ServiceVersion);
            writer.WriteString("cmsVersion", CmsVersion);

            writer.WriteStartObject("results");
            // Each check name becomes a property; a null description is written as JSON null.
            foreach (var (name, entry) in value.Entries)
            {
                writer.WriteStartObject(name);
                writer.WriteString("status", entry.Status.ToString());
                writer.WriteString("description", entry.Description);
                writer.WriteStartObject("data");
                foreach (var (key, data) in entry.Data)
                {
                    writer.WritePropertyName(key);
                    // Serializing by runtime type includes members of derived types. Null values
                    // fall back to typeof(object) and come out as JSON null.
                    JsonSerializer.Serialize(writer, data, data?.GetType() ?? typeof(object), options);
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        /// <summary>
        /// Reading is never needed for a response writer, so it throws.
        /// </summary>
        public override HealthReport Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotSupportedException("Reading a health report is not supported.");
        }
    }
}
