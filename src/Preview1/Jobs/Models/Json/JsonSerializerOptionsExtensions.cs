using System.Text.Json;
using Dalnonix.Cms.Preview1.Content.Models.Json;

namespace Dalnonix.Cms.Preview1.Jobs.Models.Json;

public static class JsonSerializerOptionsExtensions
{
    /// <summary>Configures the JSON of the jobs models: jobs are listed in pages.</summary>
    public static JsonSerializerOptions ConfigureForJobsModels(this JsonSerializerOptions options) => options.ConfigureForPages();
}
