/*
 * Endpoints limited to the admin policy that export a manifest, import packages and report
 * background import jobs. Manifest imports run inline from the request body and return 200.
 * Data-package imports copy the body to a temp file and start a long-running job that imports from
 * it and then removes it. They return 202 pointing at Get, which reads the job status by key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.Json;
using Dalnonix.Cms.Preview1.Security;
using Dalnonix.Cms.Preview1.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Cms.Preview1.Content
{
	[Route("[controller]")]
	[Authorize(Policy = SecurityDefaults.CmsAdminPolicy)]
	internal class PackagesController : RestControllerBase
	{
		private readonly IPackageHandler _packageHandler;
		private readonly LongRunningTaskHandler _taskHandler;
		private readonly IContentSerializer _contentSerializer;

		public PackagesController(IPackageHandler packageHandler, LongRunningTaskHandler taskHandler, IContentSerializer contentSerializer)
		{
			_packageHandler = packageHandler ?? throw new ArgumentNullException(nameof(packageHandler));
			_taskHandler = taskHandler ?? throw new ArgumentNullException(nameof(taskHandler));
			_contentSerializer = contentSerializer ?? throw new ArgumentNullException(nameof(contentSerializer));
		}

		[HttpGet("{key:guid}")]
		[Produces(typeof(PackageJob))]
		public IActionResult Get(string key)
		{
			// Returns 404 when the task handler knows no job for the key.
			var job = _taskHandler.GetJobStatus(key);
			if (job is null)
				return NotFound();

			return Ok(job);
		}

		[HttpGet]
		[ProducesResponseType(typeof(Manifest), StatusCodes.Status200OK)]
		public async Task<IActionResult> Export([FromQuery] bool includeReadOnly, CancellationToken cancellationToken = default)
		{
			var acceptHeader = Request.GetTypedHeaders().Accept;

			if (acceptHeader.Any(h => h.MatchesAllTypes) || acceptHeader.Any(h => h.MediaType == "application/vnd.dalnonix.cms.preview1.manifest+json"))
			{
				// The with expression copies the default options record, changing only
				// IncludeReadOnly.
				var manifest = await _packageHandler.ExportManifestAsync(ExportPackageOptions.Default with { IncludeReadOnly = includeReadOnly }, cancellationToken);
				return Ok(manifest);
			}

			return ProblemCode("InvalidModel", detail: $"The format '{Request.Headers.Accept}' specified in the 'Accept' header is not supported.");
		}

		[HttpPost]
		[Consumes("application/vnd.episerver.cms.data", "application/vnd.dalnonix.cms.preview1.manifest+json")]
		[ProducesResponseType(typeof(ImportPackageResult), StatusCodes.Status200OK)]
		[ProducesResponseType(typeof(PackageJob), StatusCodes.Status202Accepted)]
		[PackageSizeLimit]
		public async Task<IActionResult> Import([FromQuery] string? container = default, [FromQuery] bool overwriteExistingContentItems = false, [FromQuery] bool ignoreDataLossWarnings = false, [FromQuery] string? locale = null, CancellationToken cancellationToken = default)
		{
			var packageType = ResolvePackageType(Request);
			// ResolvePackageType returns default(PackageType) for an unrecognised header; this
			// rejects that value unless it is a named member of the enum.
			if (!Enum.IsDefined(packageType))
				return ProblemCode("InvalidModel", detail: $"The package type '{Request.Headers.ContentType}' specified in the 'Content-Type' header is not supported.");

			var importOptions = ImportPackageOptions.Default with
			{
				Container = container,
				OverwriteExistingContentItems = overwriteExistingContentItems,
				IgnoreDataLossWarnings = ignoreDataLossWarnings,
				Locale = locale
			};

			if (packageType == PackageType.Manifest)
			{
				var importResult = await _packageHandler.ImportAsync(Request.Body, PackageType.Manifest, importOptions, cancellationToken);
				return Ok(importResult);
			}
			else
			{
				// The body is buffered to a file because the job keeps reading after the 202
				// response has ended the request and its body stream.
				var filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
				var tempFileInfo = new FileInfo(filePath);
				var tempFileStream = tempFileInfo.Create();
				try
				{
					await Request.Body.CopyToAsync(tempFileStream, cancellationToken);
				}
				catch
				{
					tempFileStream.Dispose();
					tempFileInfo.Delete();
					throw;
				}
				// Rewinds so the import reads the copied data from its start.
				tempFileStream.Position = 0;

				// From here on the job owns the stream and the file; its finally block disposes
				// and deletes them whatever the outcome.
				string jobKey = _taskHandler.StartJob(async (ct) =>
				{
					try
					{
						return await _packageHandler.ImportAsync(tempFileStream, PackageType.EpiserverData, importOptions, ct);
					}
					catch (InvalidModelException e)
					{
						return ImportPackageResult.FromError(e.Message, errors: e.Errors.Keys.First());
					}
					catch (Exception e)
					{
						return ImportPackageResult.FromError(e.Message);
					}
					finally
					{
						tempFileStream.Dispose();
						tempFileInfo.Delete();
					}
				}, cancellationToken);

				// AcceptedAtAction sets the Location header to the Get route for this key.
				var newlyCreatedJob = _taskHandler.GetJobStatus(jobKey);
				return AcceptedAtAction(nameof(Get), new { key = jobKey }, newlyCreatedJob);
			}
		}

		private static PackageType ResolvePackageType(HttpRequest request)
		{
			// The header value is compared exactly, so a Content-Type carrying parameters maps to
			// neither package type.
			if (request.Headers.ContentType == "application/vnd.episerver.cms.data")
			{
				return PackageType.EpiserverData;
			}
			else if (request.Headers.ContentType == "application/vnd.dalnonix.cms.preview1.manifest+json")
			{
				return PackageType.Manifest;
			}

			return default;
		}
	}
}
