using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.ModelBinding.Validation;

/// <summary>
/// Decorates the <see cref="ObjectModelValidator"/> with some extended behaviour related to patch requests. Also works in Dalnonix CMS.
/// </summary>
internal sealed class ObjectValidatorDecorator : ObjectModelValidator
{
    /// <summary>
    /// The wrapped validator does the actual validation. This class only decides whether it runs.
    /// </summary>
    private readonly ObjectModelValidator _inner;

    /// <summary>
    /// Creates a new instance of <see cref="ObjectValidatorDecorator"/>
    /// </summary>
    /// <param name="inner">The model validator currently implemented.</param>
    /// <param name="metadataProvider">The underlying metadata provider.</param>
    /// <param name="options">The MVC options.</param>
    public ObjectValidatorDecorator(ObjectModelValidator inner, IModelMetadataProvider metadataProvider, IOptions<MvcOptions> options)
        : base(metadataProvider, options.Value.ModelValidatorProviders)
    {
        _inner = inner;
    }

    /// <summary>
    /// Returns our decorated instance, but only if the currently implemented instance is actually valid,
    /// Otherwise throws.
    /// </summary>
    /// <param name="serviceProvider">The IServiceProvider instance to retrieve metadata and validator options from.</param>
    /// <param name="inner">The currently implemented model validator.</param>
    public static IObjectModelValidator Instance(IServiceProvider serviceProvider, IObjectModelValidator inner)
    {
        // Only ObjectModelValidator subclasses are accepted, because the overloads taking metadata
        // and container, which this decorator filters, exist only on that class.
        if (inner is not ObjectModelValidator omv)
        {
            throw new NotSupportedException("Dalnonix CMS API only supports full object model validator implementations. If overriding the IObjectModelValidator service, ensure that it inherits the abstract ObjectModelValidator class.");
        }

        // The metadata provider and MVC options come from the container, not from inner, so the
        // base class is built with the app's validator providers.
        return new ObjectValidatorDecorator(omv, serviceProvider.GetRequiredService<IModelMetadataProvider>(), serviceProvider.GetRequiredService<IOptions<MvcOptions>>());
    }

    /// <inheritdoc />
    public override ValidationVisitor GetValidationVisitor(ActionContext actionContext, IModelValidatorProvider validatorProvider, ValidatorCache validatorCache, IModelMetadataProvider metadataProvider, ValidationStateDictionary validationState)
        => _inner.GetValidationVisitor(actionContext, validatorProvider, validatorCache, metadataProvider, validationState);

    /// <inheritdoc />
    public override void Validate(ActionContext actionContext, ValidationStateDictionary validationState, string prefix, object model)
        => _inner.Validate(actionContext, validationState, prefix, model);

    /// <inheritdoc />
    public override void Validate(ActionContext actionContext, ValidationStateDictionary validationState, string prefix, object model, ModelMetadata metadata)
    {
        // Validation is skipped entirely when the metadata's property validation filter rejects
        // the entry. The overload without metadata is never filtered.
        if (ShouldValidate(metadata, prefix, model))
        {
            _inner.Validate(actionContext, validationState, prefix, model, metadata);
        }
    }

    /// <inheritdoc />
    public override void Validate(ActionContext actionContext, ValidationStateDictionary validationState, string prefix, object model, ModelMetadata metadata, object container)
    {
        // Same filter as above, applied before the container-aware overload.
        if (ShouldValidate(metadata, prefix, model))
        {
            _inner.Validate(actionContext, validationState, prefix, model, metadata, container);
        }
    }

    // Applies the property validation filter of the metadata, if any, before validating; validates when no filter is set.
    private static bool ShouldValidate(ModelMetadata metadata, string prefix, object model) =>
        metadata.PropertyValidationFilter?.ShouldValidateEntry(new ValidationEntry(metadata, prefix ?? string.Empty, model), default) ?? true;
}
