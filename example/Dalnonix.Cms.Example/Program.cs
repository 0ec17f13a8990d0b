// The shortest CMS site that hosts Dalnonix CMS Service. AddCms() registers the CMS host stand-in (stubs/EPiServer).
using Dalnonix.Cms.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCms();
// Signing credentials are set in the options delegate, which runs after the configuration section
// is bound.
builder.Services.AddDalnonixCmsServicePreview1(o => o.AddDevelopmentSigningCredentials());
builder.Build().Run();

public partial class Program;
