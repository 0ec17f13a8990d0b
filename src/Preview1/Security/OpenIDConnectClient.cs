/*
 * Configured OpenID Connect client; its Authority also forms the client's authentication scheme
 * name in SecurityDefaults.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Preview1.Security;

public class OpenIDConnectClient
{
    [Required]
    public string ClientId { get; set; } = string.Empty;

    [Required]
    public string Authority { get; set; } = string.Empty;

    [Required]
    public string Audience { get; set; } = string.Empty;
}
