/*
 * Collects the keys of the content types a content item depends on into a set the caller supplies.
 * The keys come from two sources. One is the types named by the item's own component values,
 * walked recursively through nested component content. The other is the types declared by
 * component and component-list properties of the item's content type, fetched from the repository
 * and walked recursively. A visited set stops that second walk from looping on component types
 * that refer to themselves or to each other.
 */
using Microsoft.AspNetCore.Http;
using Dalnonix.Cms.Preview1.Content.EPiServer;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.Json;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;
using Dalnonix.Cms.Preview1.ModelBinding;
using Dalnonix.Cms.Preview1.Problems;
using System.Collections;
using System.Text.Json;

namespace Dalnonix.Cms.Preview1.Content;

internal class ContentTypeUsageCollector
{
    private readonly IContentTypeRepository _contentTypeRepository;

    public ContentTypeUsageCollector(IContentTypeRepository contentTypeRepository)
    {
        _contentTypeRepository = contentTypeRepository;
    }

    /// <summary>
    /// The set is only ever added to, so a caller can pass one set across several items to gather
    /// the types for a whole list.
    /// </summary>
    public async Task AddUsedContentTypesAsync(IContentItem contentVersion, HashSet<string> usedContentTypes)
    {
        usedContentTypes.Add(contentVersion.ContentType);
        AddContentTypesFromContentComponents(contentVersion, usedContentTypes);

        var contentType = await _contentTypeRepository.GetAsync(contentVersion.ContentType);
        if (contentType is not null)
        {
            // The visited set starts with the root key and compares keys case-insensitively, so a
            // component property that points back at the root type is not walked again.
            await AddContentTypesFromComponentProperties(contentType, usedContentTypes, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { contentType.Key });
        }
    }

    private async Task AddContentTypesFromComponentProperties(IContentType contentType, HashSet<string> usedContentTypes, HashSet<string> visitedContentTypes)
    {
        foreach (var (_, contentTypeProperty) in contentType.Properties)
        {
            if (contentTypeProperty is IComponentProperty comp
                && comp.ContentType is not null)
            {
                var componentType = await _contentTypeRepository.GetAsync(comp.ContentType);

                // HashSet.Add returns false for a key already seen, which both skips duplicates
                // and ends recursion on cycles; for example, A→B→A stops at the second A.
                if (componentType is not null && visitedContentTypes.Add(componentType.Key))
                {
                    usedContentTypes.Add(componentType.Key);
                    await AddContentTypesFromComponentProperties(componentType, usedContentTypes, visitedContentTypes);
                }
            }
            else if (contentTypeProperty is IComponentListProperty compList
                && compList.Items.ContentType is not null)
            {
                var componentType = await _contentTypeRepository.GetAsync(compList.Items.ContentType);

                if (componentType is not null && visitedContentTypes.Add(componentType.Key))
                {
                    usedContentTypes.Add(componentType.Key);
                    await AddContentTypesFromComponentProperties(componentType, usedContentTypes, visitedContentTypes);
                }
            }
        }
    }

    /// <summary>
    /// Walks value data, not type definitions: a property holding a list of components or a single
    /// component adds each component's type, then descends into its nested content.
    /// </summary>
    private void AddContentTypesFromContentComponents(IContentData component, HashSet<string> usedContentTypes)
    {
        foreach (var (_, obj) in component.Properties)
        {
            if (obj is IList<IContentComponent> list)
            {
                foreach (var listItem in list)
                {
                    AddContentTypesFromContentData(listItem, usedContentTypes);
                }
            }
            else if (obj is IContentComponent item)
            {
                AddContentTypesFromContentData(item, usedContentTypes);
            }
        }
    }

    private void AddContentTypesFromContentData(IContentComponent contentComponent, HashSet<string> usedContentTypes)
    {
        if (!string.IsNullOrEmpty(contentComponent.ContentType))
        {
            usedContentTypes.Add(contentComponent.ContentType);
        }
        if (contentComponent.Content is not null)
        {
            AddContentTypesFromContentComponents(contentComponent.Content, usedContentTypes);
        }
    }
}
