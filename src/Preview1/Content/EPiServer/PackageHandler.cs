/*
 * Moves manifests and CMS data packages in and out of the system. ExportManifestAsync reads the
 * property groups and content types from the two repositories into one Manifest. ImportAsync
 * either passes a data package straight to the DataImporter, or it deserializes a JSON manifest
 * and upserts the manifest's property groups and then its content types. Each upsert goes through
 * Import, so a failing entry is recorded as an error and the remaining entries are still tried.
 * The JSON options are built once in the constructor with the content-type resolver, so content
 * property values come out typed while reading.
 */
using System.Text.Json;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.Json;
using EPiServer.Enterprise;

namespace Dalnonix.Cms.Preview1.Content.EPiServer;

/// <summary>
/// Exports and imports manifests (the content types and property groups that the API defines), and hands CMS data
/// packages to the host's importer.
/// </summary>
internal sealed class PackageHandler : IPackageHandler, IContentSerializer
{
    /// <summary>
    /// Section names label each import message, so callers can tell which part of the manifest a
    /// message concerns.
    /// </summary>
    private const string PropertyGroupsSection = "propertyGroups";
    private const string ContentTypesSection = "contentTypes";

    private readonly IContentTypeRepository _contentTypes;
    private readonly IPropertyGroupRepository _propertyGroups;
    private readonly DataImporter _dataImporter;
    private readonly JsonSerializerOptions _jsonOptions;

    public PackageHandler(IContentTypeRepository contentTypes, IContentTypeResolver contentTypeResolver, IPropertyGroupRepository propertyGroups, DataImporter dataImporter)
    {
        _contentTypes = contentTypes;
        _propertyGroups = propertyGroups;
        _dataImporter = dataImporter;
        // Web defaults give camelCase names and case-insensitive property matching when reading.
        _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web).ConfigureForContentModels(contentTypeResolver);
    }

    public async Task<Manifest> ExportManifestAsync(ExportPackageOptions options, CancellationToken cancellationToken = default)
    {
        // "*" asks for groups and types from every source, read-only ones included; null leaves
        // the repositories' own default filter.
        var sources = options.IncludeReadOnly ? new[] { "*" } : null;
        // A page size of int.MaxValue brings the whole list back on a single page.
        var propertyGroups = await _propertyGroups.ListAsync(new ListPropertyGroupOptions { Sources = sources, PageSize = int.MaxValue }, cancellationToken);
        var contentTypes = await _contentTypes.ListAsync(new ListContentTypeOptions { Sources = sources, PageSize = int.MaxValue }, cancellationToken);
        // AsWritable makes the manifest hold copies of the content types, not the repository's
        // instances.
        return new Manifest { PropertyGroups = propertyGroups.ToList(), ContentTypes = contentTypes.Select(t => t.AsWritable()).ToList() };
    }

    public async Task<ImportPackageResult> ImportAsync(Stream package, PackageType packageType, ImportPackageOptions options, CancellationToken cancellationToken = default)
    {
        var result = new ImportPackageResult();
        // Data packages skip the manifest path entirely; the importer's log becomes one outcome
        // per imported entry and one error per logged error.
        if (packageType == PackageType.EpiserverData)
        {
            var log = _dataImporter.Import(package);
            result.Outcomes.AddRange(log.Imported.Select(entry => new ImportPackageMessage("content", $"Imported '{entry}'.", entry)));
            result.Errors.AddRange(log.Errors.Select(error => new ImportPackageMessage(null, error)));
            return result;
        }

        Manifest manifest;
        try
        {
            // A JSON document that is just null gives an empty manifest rather than a null
            // reference.
            manifest = await JsonSerializer.DeserializeAsync<Manifest>(package, _jsonOptions, cancellationToken) ?? new Manifest();
        }
        catch (JsonException e)
        {
            // When the exception carries no path, "$" (the JSON root) is reported.
            throw ContentStore.Invalid(e.Path ?? "$", $"The manifest is not valid JSON: {e.Message}");
        }

        // Property groups go in before content types, so a type in the same manifest that names
        // one of these groups finds it already stored.
        foreach (var group in manifest.PropertyGroups)
        {
            await Import(result, PropertyGroupsSection, group.Key, () => _propertyGroups.UpdateAsync(group, new UpdatePropertyGroupOptions { AllowCreate = true }, cancellationToken));
        }
        // AllowCreate turns each update into an upsert; the data-loss flag is passed through from
        // the caller's options.
        var typeOptions = new UpdateContentTypeOptions(addMissingProperties: false, removeUnusedProperties: false)
        {
            IgnoreDataLossWarnings = options.IgnoreDataLossWarnings,
            AllowCreate = true,
        };
        foreach (var contentType in manifest.ContentTypes)
        {
            await Import(result, ContentTypesSection, contentType.Key, () => _contentTypes.UpdateAsync(contentType, typeOptions, cancellationToken));
        }
        return result;
    }

    /// <summary>
    /// Only CmsException is turned into an error message; any other exception propagates and ends
    /// the whole import. A null key shows as '' in the outcome text.
    /// </summary>
    private static async Task Import(ImportPackageResult result, string section, string? key, Func<Task> import)
    {
        try
        {
            await import();
            result.Outcomes.Add(new ImportPackageMessage(section, $"Imported '{key}'.", key));
        }
        catch (CmsException e)
        {
            result.Errors.Add(new ImportPackageMessage(section, e.Message, key));
        }
    }
}
