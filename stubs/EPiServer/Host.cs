// Stand-in for the CMS host (EPiServer): its content repository marker, scheduled jobs, data package importer,
// and AddCms(), which registers all of the host's services as a CMS site's startup does.
using System.IO.Compression;
using EPiServer.Async;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Security;
using EPiServer.Security.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EPiServer
{
    /// <summary>The host's content repository; the service reads only the version of its assembly.</summary>
    public interface IContentRepository
    {
    }
}

namespace EPiServer.DataAbstraction
{
    public class ScheduledJob
    {
        public string Name { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsRunning { get; set; }
        public DateTime? LastExecution { get; set; }
        public DateTime? NextExecution { get; set; }
    }

    /// <summary>The host's scheduled jobs, read from configuration: section "Cms:ScheduledJobs".</summary>
    public class ScheduledJobRepository
    {
        private readonly IConfiguration _configuration;

        public ScheduledJobRepository(IConfiguration configuration) => _configuration = configuration;

        public IEnumerable<ScheduledJob> List() => _configuration.GetSection("Cms:ScheduledJobs").Get<List<ScheduledJob>>() ?? [];
    }
}

namespace EPiServer.Enterprise
{
    public class ImportLog
    {
        public List<string> Imported { get; } = [];
        public List<string> Errors { get; } = [];
    }

    /// <summary>Imports a CMS data package: a zip archive, of which it reports each entry, or an error for a stream that is not one.</summary>
    public class DataImporter
    {
        public ImportLog Import(Stream stream)
        {
            var log = new ImportLog();
            try
            {
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
                log.Imported.AddRange(archive.Entries.Select(e => e.FullName));
            }
            catch (InvalidDataException e)
            {
                log.Errors.Add($"The package is not a valid CMS data package: {e.Message}");
            }
            return log;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CmsServiceCollectionExtensions
    {
        public static IServiceCollection AddCms(this IServiceCollection services)
        {
            services.AddControllers();
            services.AddHttpContextAccessor();
            services.TryAddSingleton<ISynchronizedUsersRepository, SynchronizedUsersRepository>();
            services.TryAddTransient<SecurityEntityProvider, SynchronizingRolesSecurityEntityProvider>();
            services.TryAddSingleton<ICertificateProvider, CertificateProvider>();
            services.TryAddSingleton<IPrincipalAccessor, PrincipalAccessor>();
            services.TryAddSingleton<TaskMonitor>();
            services.TryAddSingleton<TaskExecutor>();
            services.TryAddSingleton<ScheduledJobRepository>();
            services.TryAddSingleton<DataImporter>();
            return services;
        }
    }
}
