/*
 * Adds an HMAC-SHA256 signing credential with a new random 32-byte key on every call, so tokens it
 * signs validate only against that same in-memory key.
 */
namespace Dalnonix.Cms.DependencyInjection;

using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Preview1;

public static class CmsServiceOptionsExtensions
{
    private const string DevelopmentKeyId = "development_key";

    public static void AddDevelopmentSigningCredentials(this CmsServiceOptions options)
    {
        options.SigningCredentials.Add(new SigningCredentials(new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32)) { KeyId = DevelopmentKeyId }, SecurityAlgorithms.HmacSha256));
    }
}
