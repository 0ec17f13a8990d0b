// Stand-in for the CMS host (EPiServer): the security entities, certificates and principal of the host program.
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using EPiServer.Security.Internal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace EPiServer.Security
{
    public enum SecurityEntityType { User, Role, VisitorGroup }

    public class SecurityEntity
    {
        public SecurityEntity(string name, SecurityEntityType entityType)
        {
            Name = name;
            EntityType = entityType;
        }

        public string Name { get; }
        public SecurityEntityType EntityType { get; }
    }

    public abstract class SecurityEntityProvider
    {
        public abstract Task<IEnumerable<string>> GetRolesForUserAsync(string userName);
        public abstract Task<(IEnumerable<string> Usernames, int TotalCount)> FindUsersInRoleAsync(string roleName, string usernameToMatch, int startIndex, int maxRows);
        public abstract Task<IEnumerable<SecurityEntity>> SearchAsync(string partOfValue, string claimType);
        public abstract Task<(IEnumerable<SecurityEntity>, int)> SearchAsync(string partOfValue, string claimType, int startIndex, int maxRows);
    }

    /// <summary>Answers from the users that the host has synchronized, and their roles.</summary>
    public class SynchronizingRolesSecurityEntityProvider : SecurityEntityProvider
    {
        private readonly ISynchronizedUsersRepository _users;

        public SynchronizingRolesSecurityEntityProvider(ISynchronizedUsersRepository users) => _users = users;

        public override Task<IEnumerable<string>> GetRolesForUserAsync(string userName) => _users.GetRolesForUserAsync(userName);

        public override async Task<(IEnumerable<string> Usernames, int TotalCount)> FindUsersInRoleAsync(string roleName, string usernameToMatch, int startIndex, int maxRows)
        {
            var users = new List<string>();
            foreach (var user in await _users.FindUsersAsync(usernameToMatch))
            {
                if ((await _users.GetRolesForUserAsync(user)).Contains(roleName, StringComparer.OrdinalIgnoreCase))
                    users.Add(user);
            }
            return (users.Skip(startIndex).Take(maxRows), users.Count);
        }

        public override async Task<IEnumerable<SecurityEntity>> SearchAsync(string partOfValue, string claimType)
            => (await SearchAsync(partOfValue, claimType, 0, int.MaxValue)).Item1;

        public override async Task<(IEnumerable<SecurityEntity>, int)> SearchAsync(string partOfValue, string claimType, int startIndex, int maxRows)
        {
            var entities = new List<SecurityEntity>();
            if (claimType == ClaimTypes.Role || claimType == "role")
            {
                foreach (var user in await _users.FindUsersAsync(string.Empty))
                    entities.AddRange((await _users.GetRolesForUserAsync(user)).Select(r => new SecurityEntity(r, SecurityEntityType.Role)));
                entities = entities.Where(r => r.Name.Contains(partOfValue, StringComparison.OrdinalIgnoreCase)).DistinctBy(r => r.Name).ToList();
            }
            else
            {
                entities.AddRange((await _users.FindUsersAsync(partOfValue)).Select(u => new SecurityEntity(u, SecurityEntityType.User)));
            }
            return (entities.Skip(startIndex).Take(maxRows), entities.Count);
        }
    }

    public interface ICertificateProvider
    {
        IEnumerable<X509Certificate2> Get(string name);
        IEnumerable<X509Certificate2> List();
    }

    /// <summary>The certificates of the current user's X509 store "My".</summary>
    public class CertificateProvider : ICertificateProvider
    {
        public IEnumerable<X509Certificate2> Get(string name)
            => List().Where(c => c.FriendlyName == name || c.GetNameInfo(X509NameType.SimpleName, false) == name);

        public IEnumerable<X509Certificate2> List()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.ToList();
        }
    }

    public interface IPrincipalAccessor
    {
        IPrincipal Principal { get; }
    }

    /// <summary>The current request's user, else <see cref="FallbackPrincipal.Current"/>.</summary>
    public class PrincipalAccessor : IPrincipalAccessor
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public PrincipalAccessor(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        public IPrincipal Principal => _httpContextAccessor.HttpContext?.User ?? FallbackPrincipal.Current;
    }
}

namespace EPiServer.Security.Internal
{
    public static class FallbackPrincipal
    {
        private static readonly AsyncLocal<IPrincipal?> _current = new();

        public static IPrincipal Current
        {
            get => _current.Value ?? new ClaimsPrincipal(new ClaimsIdentity());
            set => _current.Value = value;
        }
    }

    public interface ISynchronizedUsersRepository
    {
        Task<IEnumerable<string>> FindUsersAsync(string userNameToMatch);
        Task<IEnumerable<string>> GetRolesForUserAsync(string userName);
    }

    /// <summary>The host's synchronized users, read from configuration: section "Cms:SynchronizedUsers", user name -> roles.</summary>
    public class SynchronizedUsersRepository : ISynchronizedUsersRepository
    {
        private readonly IConfiguration _configuration;

        public SynchronizedUsersRepository(IConfiguration configuration) => _configuration = configuration;

        /// <summary>
        /// Users and their roles come from configuration in this stub: each child key is a user
        /// name and that child's values are its roles. The host's own repository keeps synchronized
        /// users in the CMS database, so its lookups do not depend on app settings.
        /// </summary>
        private IConfigurationSection Users => _configuration.GetSection("Cms:SynchronizedUsers");

        public Task<IEnumerable<string>> FindUsersAsync(string userNameToMatch)
            => Task.FromResult(Users.GetChildren().Select(u => u.Key).Where(u => u.Contains(userNameToMatch, StringComparison.OrdinalIgnoreCase)).ToList().AsEnumerable());

        public Task<IEnumerable<string>> GetRolesForUserAsync(string userName)
            => Task.FromResult(Users.GetChildren().FirstOrDefault(u => string.Equals(u.Key, userName, StringComparison.OrdinalIgnoreCase))
                ?.GetChildren().Select(r => r.Value!).ToList().AsEnumerable() ?? []);
    }
}

namespace EPiServer.Authorization
{
    public class CmsPolicyOptions
    {
        public string[]? AdminRoles { get; set; }
    }
}

namespace EPiServer.Personalization.VisitorGroups
{
    using EPiServer.Security;

    public static class PrincipalExtensions
    {
        public static bool IsInRole(this IPrincipal principal, string role, SecurityEntityType type) => type switch
        {
            SecurityEntityType.Role => principal.IsInRole(role),
            SecurityEntityType.User => string.Equals(principal.Identity?.Name, role, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }
}
