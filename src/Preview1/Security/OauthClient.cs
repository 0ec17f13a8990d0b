/*
 * Configured OAuth client: id, secret, and whether it may request act-as tokens, which is off by
 * default.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Preview1.Security;

public class OauthClient : IOauthClient
{
    [Required]
    public string ClientId { get; set; } = string.Empty;

    public bool AllowActAs { get; set; }

    [Required]
    public string ClientSecret { get; set; } = string.Empty;
}
