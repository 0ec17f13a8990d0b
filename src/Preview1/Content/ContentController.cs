using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Core.ModelBinding;
using Dalnonix.Cms.Preview1.Headers;
using Dalnonix.Cms.Preview1.ModelBinding;
namespace Dalnonix.Cms.Preview1.Content {
    /// <summary>
    /// The route is the controller name, so requests go to /content, matched case-insensitively.
    /// The repositories throw CmsException subclasses, which become problem responses instead of
    /// being caught here.
    /// </summary>
    [Route("[controller]")]
    internal class ContentController : RestControllerBase {
        private readonly IContentRepository _repository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ContentTypeUsageCollector _contentTypeUsageCollector;
        /// <summary>
        /// Null dependencies fail when the controller is built rather than on first use.
        /// </summary>
        public ContentController(IContentRepository repository,
            IContentTypeRepository contentTypeRepository, 
            ContentTypeUsageCollector contentTypeUsageCollector) {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _contentTypeRepository = contentTypeRepository ?? throw new ArgumentNullException(nameof(contentTypeRepository));
            _contentTypeUsageCollector = contentTypeUsageCollector ?? throw new ArgumentNullException(nameof(contentTypeUsageCollector));
        }
        /// <summary>
        /// Creates a new content item
        /// </summary>
        /// <param name="content">An instance of content type '_content'</param>
        /// <param name="skipValidation">When set to `true`, skips the validation of the content item before persisting it. The provided content will be saved as-is, regardless of whether it violates any constraints defined in its metadata (such as property definitions).</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        /// <remarks>
        /// Content
        /// ```C#
        /// public class ContentItem
        /// {
        /// 
        ///     /// <summary>Gets the name of the content type</summary>
        ///     public string ContentType { get; set; }
        /// 
        ///     /// <summary>Gets the version of the content type</summary>
        ///     public string ContentTypeVersion { get; set; }
        /// 
        ///     /// <summary>Gets the name of the container content type</summary>
        ///     public string ContainerContentType { get; set; }
        /// 
        ///     /// <summary>Gets the version of the container content type</summary>
        ///     public string ContainerContentTypeVersion { get; set; }
        ///     public string VersionStatus { get; set; }
        /// }
        /// ```
        /// </remarks>
        [HttpPost]
        [ProducesResponseType(typeof(ContentItem), StatusCodes.Status201Created, "application/json")]
        [ProducesResponseType(typeof(ContentItemWithContentTypes), StatusCodes.Status201Created, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        public async Task<IActionResult> Create([FromBody][ValidateNever] ContentItem content, [FromQuery] bool? skipValidation = default, CancellationToken cancellationToken = default) {
            // [ValidateNever] turns off MVC validation of the body, leaving validation to the
            // repository as steered by SkipValidation. A missing query value uses the options
            // default.
            var version = await _repository.CreateAsync(content, new CreateContentOptions {
                SkipValidation = skipValidation ?? CreateContentOptions.Default.SkipValidation
            }, cancellationToken);
            // The Location header points at the version the repository created, using the key and
            // version it returned.
            return CreatedAtAction(nameof(GetVersion), new { key = version.Key, version = version.Version }, version);
        }
        /// <summary>Get a content item's metadata</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="options">The query options.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpGet("{key:contentKey}")]
        [Produces(typeof(ContentMetadata))]
        public async Task<IActionResult> GetMetadata(string key, [FromQuery] GetContentMetadataOptions options, CancellationToken cancellationToken) {
            var metadata = await _repository.GetMetadataAsync(key, options, cancellationToken);
            if (metadata is null) {
                return NotFound();
            }
            return Ok(metadata);
        }
        /// <summary>Get a content item's path</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="options">The query options.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpGet("{key:contentKey}/path")]
        [Produces(typeof(Page<ContentMetadata>))]
        public async Task<IActionResult> GetPath([FromRoute] string key, [FromQuery] GetPathOptions options, CancellationToken cancellationToken) {
            var path = await _repository.GetPathAsync(key, options, cancellationToken);
            return Ok(path);
        }
        /// <summary>List a content item's child items</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="options">The query options.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpGet("{key:contentKey}/items")]
        [Produces(typeof(Page<ContentMetadata>))]
        [CommaSeparatedQueryString(new[] { nameof(ListItemsOptions.ContentTypes) })]
        public async Task<IActionResult> ListItems([FromRoute] string key, [FromQuery] ListItemsOptions options, CancellationToken cancellationToken) {
            // ContentTypes may arrive as one comma-separated query value, as declared on the
            // action.
            var page = await _repository.ListItemsAsync(key, options, cancellationToken);
            return Ok(page);
        }
        /// <summary>List a content item's child assets</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="options">The query options.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpGet("{key:contentKey}/assets")]
        [Produces(typeof(Page<ContentMetadata>))]
        [CommaSeparatedQueryString(new[] { nameof(ListItemsOptions.ContentTypes) })]
        public async Task<IActionResult> ListAssets([FromRoute] string key, [FromQuery] ListItemsOptions options, CancellationToken cancellationToken) {
            // Takes the same options type as ListItems; only the repository call differs.
            var page = await _repository.ListAssetsAsync(key, options, cancellationToken);
            return Ok(page);
        }
        /// <summary>Copy a content item</summary>
        /// <param name="key">The unique identifier of the content item or version to copy</param>
        /// <param name="options">The copy options.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpPost("{key:contentKey}:copy")]
        [Produces(typeof(ContentMetadata))]
        public async Task<IActionResult> Copy(string key, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] CopyContentOptions options = default, CancellationToken cancellationToken = default) {
            // EmptyBodyBehavior.Allow lets a POST with no body bind options as null, which then
            // falls back to CopyContentOptions.Default.
            var copy = await _repository.CopyAsync(key, options ?? CopyContentOptions.Default, cancellationToken);
            // The copy is a new item, so Location points at its metadata rather than at a version.
            return CreatedAtAction(nameof(GetMetadata), new { key = copy.Key }, copy);
        }
        /// <summary>Update the metadata of a specific content item</summary>
        /// <remarks>
        /// Using the Merge PATCH technique, provide top-level and optional nested value(s) to update. If the value of a provided property is null, that property will be removed altogether.
        ///
        /// Example:
        /// ```HTTP
        /// PATCH /content/29ddd5d8977f4fcebbb06d0a82a42a5f
        /// Content-Type: application/merge-patch+json
        /// Accept: application/json
        /// Host: localhost:5050
        /// Content-Length: 55
        ///
        /// {
        ///   "name": null,
        ///   "metadata": {
        ///     "sortOrder": 4,
        ///     "description": "An updated description"
        ///   }
        /// }
        /// ````
        /// </remarks>
        /// <param name="key">The unique identifier of the content</param>
        /// <param name="patch">The merge patch to apply.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpPatch("{key:contentKey}")]
        [Consumes(JsonPatchModel.ContentType)]
        [Produces(typeof(ContentMetadata))]
        public async Task<IActionResult> PatchMetadata(string key, [ValidateNever] JsonPatchModel<ContentMetadata> patch, CancellationToken cancellationToken) {
            // AllowDeleted lets a deleted item be told apart from a missing one: deleted gives 400
            // below, missing gives 404.
            var metadata = await _repository.GetMetadataAsync(key, new GetContentMetadataOptions { AllowDeleted = true }, cancellationToken);
            if (metadata is null) {
                // Uses Problem instead of NotFound so the 404 body carries the key.
                return Problem($"Unable to find content item with key '{key}'.", statusCode: StatusCodes.Status404NotFound);
            }
            if (metadata.Deleted.HasValue) {
                return ProblemCode("InvalidOperation", null, $"The content item with key '{key}' has been deleted and can therefore not be modified.", StatusCodes.Status400BadRequest);
            }
            // The patch is applied to the writable form and the result is validated as a whole, so
            // a null in the patch that removes a required value is caught here.
            var writeable = metadata.AsWritable();
            // Passed by ref because ApplyTo can replace the instance, not only change it.
            patch.ApplyTo(ref writeable);
            // A missing or empty key in the body is accepted, and only a different key is an
            // error, compared case-insensitively. For example, "ABC" in the body matches "abc" in
            // the path. The error goes into ModelState before TryValidateModel, so it comes back
            // in the same ValidationProblem as any model errors.
            if (!(writeable.Key?.Length is null or 0) && !StringComparer.OrdinalIgnoreCase.Equals(writeable.Key, key)) {
                ModelState.AddModelError(nameof(ContentMetadata.Key), $"Content key in the request body '{writeable.Key}' does not correspond to the key in the path '{key}'.");
            }
            if (!TryValidateModel(writeable)) {
                return ValidationProblem();
            }
            var updated = await _repository.UpdateMetadataAsync(writeable, cancellationToken);
            return Ok(updated);
        }
        /// <summary>Deletes the specified content item</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="permanent">A value of `true` permanently deletes the content item. A value of `false` marks the content as deleted in the repository</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpDelete("{key:contentKey}")]
        [Produces(typeof(ContentMetadata))]
        public async Task<IActionResult> Delete(string key, [FromQuery] bool? permanent = default, CancellationToken cancellationToken = default) {
            // When permanent is omitted, DeleteContentOptions.Default.Permanent decides whether
            // the delete is permanent.
            var metadata = await _repository.DeleteAsync(key, permanent ?? DeleteContentOptions.Default.Permanent, cancellationToken);
            if (metadata is null) {
                return NotFound();
            }
            return Ok(metadata);
        }
        /// <summary>Undeletes the specified content item</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpPost("{key:contentKey}:undelete")]
        [Produces(typeof(ContentMetadata))]
        public async Task<IActionResult> Undelete(string key, CancellationToken cancellationToken) {
            var metadata = await _repository.UndeleteAsync(key, cancellationToken);
            if (metadata is null) {
                return NotFound();
            }
            return Ok(metadata);
        }
        /// <summary>Lists content item versions</summary>
        /// <param name="options">The query options.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpGet("versions")]
        [ProducesResponseType(typeof(Page<ContentItem>), StatusCodes.Status200OK, "application/json")]
        [ProducesResponseType(typeof(ContentItemListWithContentTypes), StatusCodes.Status200OK, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        [CommaSeparatedQueryString(new[] { nameof(ListContentOptions.Locales), nameof(ListContentOptions.Statuses) })]
        public async Task<IActionResult> ListAllVersions([FromQuery] ListContentOptions options, CancellationToken cancellationToken = default) {
            // Lists versions across all items; the keyed action below narrows to one item.
            var page = await _repository.ListVersionsAsync(options, cancellationToken);
            return Ok(page);
        }
        /// <summary>Lists the versions of a content item</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="options">The query options.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpGet("{key:contentKey}/versions")]
        [ProducesResponseType(typeof(Page<ContentItem>), StatusCodes.Status200OK, "application/json")]
        [ProducesResponseType(typeof(ContentItemListWithContentTypes), StatusCodes.Status200OK, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        [CommaSeparatedQueryString(new[] { nameof(ListContentOptions.Locales), nameof(ListContentOptions.Statuses) })]
        public async Task<IActionResult> ListVersions([FromRoute] string key, [FromQuery] ListContentOptions options, CancellationToken cancellationToken = default) {
            var page = await _repository.ListVersionsAsync(key, options, cancellationToken);
            return Ok(page);
        }
        /// <summary>Gets a content item version</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="version">The version id of the content item</param>
        /// <param name="locale">The locale used for retrieving localized property values as well. If set to `*` all locales will be included in the response. If not specified or set to an empty string, only invariant property values will be retrieved.</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpGet("{key:contentKey}/versions/{version:contentVersion}")]
        [ProducesResponseType(typeof(ContentItem), StatusCodes.Status200OK, "application/json")]
        [ProducesResponseType(typeof(ContentItemWithContentTypes), StatusCodes.Status200OK, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        [PreconditionHeaderSupport]
        public async Task<IActionResult> GetVersion([FromRoute] string key, [FromRoute] string version, [FromQuery] string locale = default, CancellationToken cancellationToken = default) {
            // Neutral is checked before locale is rewritten. Null, "*" and neutral all become ""
            // for the lookup, and only this flag still tells a neutral request apart from the
            // other two.
            var requireNeutral = ContentLocales.IsNeutral(locale);
            if (locale is null || ContentLocales.IsAll(locale) || requireNeutral) {
                locale = "";
            }
            var contentReference = new ContentReference(key, locale ?? "", version);
            var item = await _repository.GetAsync(contentReference, cancellationToken);
            if (item is null) {
                return NotFound();
            }
            // For an explicit neutral request, an item that comes back with a locale counts as not
            // found. With "*" or no locale, any result is returned.
            if (requireNeutral && item.Locale != "") {
                return NotFound();
            }
            return Ok(item);
        }
        /// <summary>Creates a new version of the specified content item</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="version">The content item version to create.</param>
        /// <param name="skipValidation">When set to `true`, skips the validation of the content item before persisting it. The provided content will be saved as-is, regardless of whether it violates any constraints defined in its metadata (such as property definitions).</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpPost("{key:contentKey}/versions")]
        [ProducesResponseType(typeof(ContentItem), StatusCodes.Status201Created, "application/json")]
        [ProducesResponseType(typeof(ContentItemWithContentTypes), StatusCodes.Status201Created, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        public async Task<IActionResult> CreateVersion([FromRoute] string key, [FromBody][ValidateNever] ContentItem version, [FromQuery] bool? skipValidation = default, CancellationToken cancellationToken = default) {
            // Checked before any repository call, so a mismatched key fails with a 400 validation
            // problem. A missing or empty body key passes, and keys are compared
            // case-insensitively.
            if (version.Key?.Length is not (null or 0) && !StringComparer.OrdinalIgnoreCase.Equals(version.Key, key)) {
                ModelState.AddModelError(nameof(ContentMetadata.Key), $"Content key in the request body '{version.Key}' does not correspond to the key in the path '{key}'.");
                return ValidationProblem();
            }
            var newVersion = await _repository.CreateVersionAsync(version, new CreateVersionOptions {
                SkipValidation = skipValidation ?? CreateVersionOptions.Default.SkipValidation
            }, cancellationToken);
            // Location uses the key and version the repository returned, not the route values.
            return CreatedAtAction(nameof(GetVersion), new { key = newVersion.Key, version = newVersion.Version }, newVersion);
        }
        /// <summary>Update the properties of a content item version</summary>
        /// <remarks>
        /// Using the Merge PATCH technique, provide top-level and optional nested values to update. If the value of a provided property is `null`, that property will be removed altogether
        ///
        /// Example:
        /// ```HTTP
        /// PATCH /content/29ddd5d8977f4fcebbb06d0a82a42a5f/versions/faf87a769af6453084bf7e5e8dc45c1f
        /// Content-Type: application/merge-patch+json
        /// Accept: application/json
        /// Host: localhost:5050
        /// Content-Length: 55
        ///
        /// {
        ///   "templateKey": "LandingPage",
        ///   "parameters": {
        ///     "LeadTitle": "An editable text",
        ///     "Rating": 2
        ///   },
        ///   "properties": {
        ///     "heading": "An updated content heading",
        ///     "date": "2024-02-18T14:09:23.45Z",
        ///     "customProperties": null,
        ///     "teaserBlock": {
        ///       "blockContent": {
        ///         "badge": "An updated block badge",
        ///         "date": "2024-02-18T14:09:23.45Z"
        ///       }
        ///     },
        ///     "articleBlocks": [
        ///       {
        ///         "key": "E9590BAD-95D2-46BF-87EE-4F98B7F019F7",
        ///         "contentType": "CarouselBlock",
        ///         "blockContent": {
        ///           "alignment": "left"
        ///         }
        ///       },
        ///       {
        ///         "contentType": "QuoteBlock",
        ///         "blockContent": {
        ///           "person": "An updated person name",
        ///           "date": "2024-02-18T14:09:23.45Z"
        ///         }
        ///       }
        ///     ]
        ///   }
        /// }
        /// ```
        /// </remarks>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="version">The version id of the content item</param>
        /// <param name="locale">The locale of the content item</param>
        /// <param name="patch">The merge patch to apply.</param>
        /// <param name="skipValidation">When set to `true`, skips the validation of the content item before updating it. The provided content will be saved as-is, regardless of whether it violates any constraints defined in its metadata (such as property definitions).</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpPatch("{key:contentKey}/versions/{version:contentVersion}")]
        [Consumes(JsonPatchModel.ContentType)]
        [ProducesResponseType(typeof(ContentItem), StatusCodes.Status200OK, "application/json")]
        [ProducesResponseType(typeof(ContentItemWithContentTypes), StatusCodes.Status200OK, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        public async Task<IActionResult> PatchVersion([FromRoute] string key, [FromRoute] string version, [ValidateNever] JsonPatchModel<ContentItem> patch, [FromQuery] string locale = default, [FromQuery] bool? skipValidation = default, CancellationToken cancellationToken = default) {
            // System items are rejected before any lookup, so they give 400 even when the version
            // does not exist.
            if (SystemContent.Restricted.Contains(key)) {
                return ProblemCode("RestrictedResource", null, $"The key '{key}' refers to a system content item. Such items are read-only and cannot be updated, deleted or copied.", StatusCodes.Status400BadRequest);
            }
            var contentReference = new ContentReference(key, locale ?? "", version);
            var item = await _repository.GetAsync(contentReference, cancellationToken);
            if (item is null) {
                // Metadata is fetched only after the version lookup fails, to return 400 for a
                // deleted item instead of a 404.
                var metadata = await _repository.GetMetadataAsync(contentReference.Key, new GetContentMetadataOptions { AllowDeleted = true }, cancellationToken);
                if (metadata is not null) {
                    if (metadata.Deleted.HasValue) {
                        return ProblemCode("InvalidOperation", null, $"The content item with key '{contentReference.Key}' has been deleted and can therefore not be modified.", StatusCodes.Status400BadRequest);
                    }
                }
                // The 404 message names the locale only when one was given.
                if (contentReference.HasLocale()) {
                    return Problem($"Unable to find content item with key '{contentReference.Key}', version '{contentReference.Version}' and locale '{contentReference.Locale}'.", statusCode: StatusCodes.Status404NotFound);
                }
                return Problem($"Unable to find content item with key '{contentReference.Key}' and version '{contentReference.Version}'.", statusCode: StatusCodes.Status404NotFound);
            }
            var writeable = item.AsWritable();
            patch.ApplyTo(ref writeable);
            // The key is compared case-insensitively, so a patch that changes only the key's
            // casing passes.
            if (!(writeable.Key?.Length is null or 0) && !StringComparer.OrdinalIgnoreCase.Equals(writeable.Key, contentReference.Key)) {
                ModelState.AddModelError(nameof(ContentMetadata.Key), $"Changing the content key is not supported.");
            }
            // The version is compared ordinally and case-sensitively, unlike the key, so a change
            // in casing alone is reported as a change.
            if (writeable.Version != version) {
                ModelState.AddModelError(nameof(ContentItem.Version), $"Changing the content version is not supported.");
            }
            // Any key and version errors added above are already in ModelState, so validation
            // fails and they return together with the model's own errors.
            if (!TryValidateModel(writeable)) {
                return ValidationProblem();
            }
            var updated = await _repository.UpdateVersionAsync(writeable, new UpdateVersionOptions {
                SkipValidation = skipValidation ?? UpdateVersionOptions.Default.SkipValidation
            }, cancellationToken);
            return Ok(updated);
        }
        /// <summary>Deletes the specified content item locale(s)</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="locale">The locale to be deleted</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        /// <remarks>
        /// Attempting to delete the neutral locale is not supported: please delete the content item instead.
        /// Attempting to deleting all locales will return an RestrictedResource error if content is part of the system content tree.
        /// </remarks>
        [HttpDelete("{key:contentKey}/versions/")]
        [ProducesResponseType(typeof(ContentItem), StatusCodes.Status200OK, "application/json")]
        [ProducesResponseType(typeof(ContentItemWithContentTypes), StatusCodes.Status200OK, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        public async Task<IActionResult> DeleteLocale([FromRoute] string key, [FromQuery] string locale = default, CancellationToken cancellationToken = default) {
            // The checks run in this order: restricted key, then "*", then neutral. Each gives a
            // 400 before any repository call.
            if (SystemContent.Restricted.Contains(key)) {
                return ProblemCode("RestrictedResource", null, $"The key '{key}' refers to a system content item. Such items are read-only and cannot be updated, deleted or copied.", StatusCodes.Status400BadRequest);
            }
            if (ContentLocales.IsAll(locale)) {
                return ProblemCode("InvalidOperation", null, "Content locales cannot be deleted using the '*' selector. Please delete the content item instead.", StatusCodes.Status400BadRequest);
            }
            if (ContentLocales.IsNeutral(locale)) {
                return ProblemCode("InvalidOperation", null, "The neutral locale cannot be deleted. Please provide a valid locale.", StatusCodes.Status400BadRequest);
            }
            // A null or empty locale that got past the checks above skips the delete and leaves
            // version null.
            var version = default(IContentItem);
            if (!string.IsNullOrEmpty(locale)) {
                version = await _repository.DeleteLocaleAsync(key, locale, cancellationToken);
            }
            // A null result gives 200 with an empty body when the item exists, and 404 otherwise.
            // A locale that was not deleted is therefore not an error on an existing item.
            if (version is null) {
                if (await _repository.ExistsAsync(key, cancellationToken)) {
                    return Ok();
                }
                return NotFound();
            }
            return Ok(version);
        }
        /// <summary>Deletes the specified content item version</summary>
        /// <param name="key">The unique identifier of the content item</param>
        /// <param name="version">The version id of the content item</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
        [HttpDelete("{key:contentKey}/versions/{version:contentVersion}")]
        [ProducesResponseType(typeof(ContentItem), StatusCodes.Status200OK, "application/json")]
        [ProducesResponseType(typeof(ContentItemWithContentTypes), StatusCodes.Status200OK, "application/vnd.dalnonix.cms.preview1.includeSchema+json")]
        public async Task<IActionResult> DeleteVersion([FromRoute] string key, [FromRoute] string version, CancellationToken cancellationToken = default) {
            // Unlike GetVersion, no locale is set on this reference.
            var contentReference = new ContentReference(key) { Version = version };
            var content = await _repository.DeleteAsync(contentReference, cancellationToken);
            if (content is null) {
                return NotFound();
            }
            return Ok(content);
        }
    }
}
