namespace Dalnonix.Cms.Preview1;

internal static class ServiceInfo
{
    /// <summary>
    /// Part of every path below, so changing it moves all endpoints.
    /// </summary>
    internal const string ApiVersion = "preview1";

    /// <summary>
    /// The base path for the services.
    /// </summary>
    public const string BasePath = "/_cms/" + ApiVersion;

    internal const string OpenApiSegment = "docs";

    /// <summary>
    /// Unlike the other segments this one has a leading slash, because it is appended directly to
    /// BasePath.
    /// </summary>
    internal const string HealthCheckSegment = "/info";

    /// <summary>
    /// The path to the ping service.
    /// </summary>
    public const string HealthCheckPath = BasePath + HealthCheckSegment;

    /// <summary>
    /// The path to the token services.
    /// </summary>
    public const string TokenPath = BasePath + "/oauth/token";

    public const string ServiceVersionHeader = "opti-api-version";

    /// <summary>
    /// Taken from the assembly that contains CmsException. The code assumes that assembly has a
    /// version.
    /// </summary>
    internal static readonly Version ContractVersion
        = typeof(CmsException).Assembly.GetName().Version!;

    public static readonly string CombinedApiVersion = ApiVersion + "-"
        + ContractVersion!.ToString(3);

    internal static class Content
    {
        /// <summary>
        /// Resolves to /_cms/preview1/docs/content-openapi.json.
        /// </summary>
        private const string OpenApiDocumentName = "content-openapi.json";

        /// <summary>
        /// The path to the open api specifications.
        /// </summary>
        public const string OpenApiSpecification = BasePath + "/" + OpenApiSegment + "/" + OpenApiDocumentName;

        /// <summary>
        /// The path to the content services.
        /// </summary>
        public const string ContentPath = BasePath + "/content";

        /// <summary>
        /// The version segment for getting and querying content.
        /// </summary>
        public const string ContentVersionSegment = "versions";

        /// <summary>
        /// The custom method for copy content.
        /// </summary>
        public const string ContentCopyCustomMethod = "copy";

        /// <summary>
        /// The custom method for undelete content.
        /// </summary>
        public const string ContentUndeleteCustomMethod = "undelete";

        /// <summary>
        /// The segment to include permanent links in content responses.
        /// </summary>
        public const string PathSegment = "path";

        /// <summary>
        /// The query all content segment.
        /// </summary>
        public const string ItemsSegment = "items";

        /// <summary>
        /// The assets segment for all content.
        /// </summary>
        public const string AssetsSegment = "assets";

        /// <summary>
        /// The path to the content type services.
        /// </summary>
        public const string ContentTypesPath = BasePath + "/contenttypes";

        /// <summary>
        /// The path to the property group services.
        /// </summary>
        public const string PropertyGroupsPath = BasePath + "/propertygroups";

        /// <summary>
        /// The path to the property format services.
        /// </summary>
        public const string PropertyFormatsPath = BasePath + "/propertyformats";

        /// <summary>
        /// The path to the packages services.
        /// </summary>
        public const string PackagesPath = BasePath + "/packages";


        /// <summary>
        /// The locale query key.
        /// </summary>
        public const string LocaleQueryKey = "locale";


        /// <summary>
        /// The path to the workspaces services.
        /// </summary>
        public const string WorkspacesPath = BasePath + "/workspaces";
        /// <summary>
        /// The segment for workspace items.
        /// </summary>
        public const string WorkspaceItemsSegement = "items";
    }

    internal static class Jobs
    {
        /// <summary>
        /// Resolves to /_cms/preview1/docs/jobs-openapi.json.
        /// </summary>
        private const string OpenApiDocumentName = "jobs-openapi.json";

        /// <summary>
        /// The path to the open api specifications.
        /// </summary>
        public const string OpenApiSpecification = BasePath + "/" + OpenApiSegment + "/" + OpenApiDocumentName;

        /// <summary>
        /// The path to the jobs services.
        /// </summary>
        public const string JobsPath = BasePath + "/jobs";
    }
}
