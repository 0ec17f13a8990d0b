namespace Dalnonix.Cms.Preview1.Content.Security;

internal static partial class OauthControllerLoggerExtensions
{
    /// <summary>
    /// The exception is passed to the logger, so its details reach the log rather than the client.
    /// </summary>
    [LoggerMessage(-1, LogLevel.Error, "Failed to get a token for authenticated client credentials.")]
    public static partial void FailedToGetTokenForAuthenticatedCredentials(this ILogger<OauthController> logger, Exception exception);
}
