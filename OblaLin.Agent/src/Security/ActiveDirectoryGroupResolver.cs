namespace OblaLin.Agent.Security;

using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using OblaLin.Core.Data;

/// <summary>
/// Udfolder en Windows-gruppe til dens medlemmer ud fra Active Directory (eller maskinens lokale konti).
/// </summary>
/// <remarks>
/// Medlemmerne hentes rekursivt, så også medlemmer af indlejrede grupper kommer med. Resultatet caches pr. gruppe.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class ActiveDirectoryGroupResolver : IGroupMemberResolver
{
    /// <summary>Hvor længe et vellykket resultat må genbruges.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromHours(1);

    /// <summary>Fejl caches kortere, så en rettet opsætning hurtigere slår igennem.</summary>
    public static readonly TimeSpan CacheFailuresFor = TimeSpan.FromMinutes(10);

    /// <summary>Maskinens egen klokke (til cachen).</summary>
    private readonly TimeProvider _time;

    /// <summary>Logger.</summary>
    private readonly ILogger<ActiveDirectoryGroupResolver> _logger;

    /// <summary>Resolvede grupper pr. gruppenavn.</summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset When, GroupExpansion Result)> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hvor længe Active Directory højst må være om at svare.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>Initialiserer resolveren.</summary>
    /// <param name="time">Tidsgiver.</param>
    /// <param name="logger">Logger.</param>
    public ActiveDirectoryGroupResolver(TimeProvider time, ILogger<ActiveDirectoryGroupResolver> logger)
    {
        this._time = time;
        this._logger = logger;
    }

    /// <inheritdoc />
    public async Task<GroupExpansion> ExpandAsync(string group, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(group);

        var now = this._time.GetUtcNow();

        // A cached result is reused only while it is younger than its allowed age. A success is
        // kept for one hour and a failure for ten minutes. Names that differ only in letter case
        // share one entry.
        if (this._cache.TryGetValue(group, out var cached) && now - cached.When < (cached.Result.Error is null ? CacheFor : CacheFailuresFor))
        {
            return cached.Result;
        }

        GroupExpansion result;

        // The timeout and the token only stop the waiting. The pool thread keeps running the query
        // in the background. A cancellation is not caught here, so nothing is cached for it.
        try
        {
            // System.DirectoryServices.AccountManagement har ingen timeout og kan ikke afbrydes, så forespørgslen
            // køres på en tråd fra puljen, og der ventes ikke længere end Timeout på svar.
            result = await Task.Run(() => Expand(group), cancellationToken)
                .WaitAsync(Timeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The timeout is cached as a failure. For the next ten minutes, calls get this result
            // instead of starting another query that cannot be stopped.
            result = GroupExpansion.Failed($"Active Directory svarede ikke inden for {Timeout.TotalSeconds:0} sekunder.");
        }
        catch (Exception ex) when (ex is PrincipalException or System.DirectoryServices.DirectoryServicesCOMException
                                 or System.Runtime.InteropServices.COMException or InvalidOperationException
                                 or UnauthorizedAccessException or ArgumentException)
        {
            // Fejlen meldes som resultat i stedet for at boble op.
            result = GroupExpansion.Failed($"Active Directory kunne ikke spørges: {ex.Message}");
        }

        if (result.Error is not null)
        {
            LogExpansionFailed(this._logger, group, result.Error);
        }

        // The entry is stamped with the time taken before the query, so a slow query uses up part
        // of its own cache life.
        this._cache[group] = (now, result);

        return result;
    }

    /// <summary>Selve forespørgslen (synkron).</summary>
    /// <param name="group">Gruppens navn.</param>
    /// <returns>Resultatet.</returns>
    private static GroupExpansion Expand(string group)
    {
        var separator = group.IndexOf('\\', StringComparison.Ordinal);

        // If there is no backslash (-1) or it comes first (0), there is no domain. For example,
        // "\grp" has its separator at index 0 and fails here.
        if (separator <= 0)
        {
            return GroupExpansion.Failed("Gruppen har intet domæne (forventet DOMÆNE\\gruppe).");
        }

        var domain = group[..separator];
        // The string is split at the first backslash only, so any later backslashes stay in the
        // name.
        var name = group[(separator + 1)..];

        if (domain.Equals("BUILTIN", StringComparison.OrdinalIgnoreCase) || domain.Equals("NT AUTHORITY", StringComparison.OrdinalIgnoreCase))
        {
            return GroupExpansion.Failed("En lokal gruppe på SQL Server-maskinen; medlemmerne kan ikke læses fra Active Directory.");
        }

        // If the domain equals this machine's name, the group is looked up in the local account
        // store instead of a domain.
        var isLocalMachine = domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        using var context = isLocalMachine
            ? new PrincipalContext(ContextType.Machine)
            : new PrincipalContext(ContextType.Domain, domain);
        using var principal = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name);

        if (principal is null)
        {
            return GroupExpansion.Failed(isLocalMachine ? "Gruppen findes ikke på maskinen." : $"Gruppen findes ikke i domænet {domain}.");
        }

        var members = new List<GroupMember>();

        using var result = principal.GetMembers(recursive: true);

        foreach (var member in result)
        {
            // Each member is disposed as soon as it is read, so the loop does not keep every
            // principal object open.
            using (member)
            {
                var account = Account(member, domain);

                // Windows-godkendte kontoer er de eneste med et Enabled-flag i biblioteket.
                var enabled = member is not AuthenticablePrincipal authenticable || (authenticable.Enabled ?? true);

                // Principals that are not authenticable, and accounts whose Enabled value is
                // unknown, count as enabled.
                members.Add(new GroupMember(account, member.DisplayName, enabled));
            }
        }

        // A recursive listing can reach the same account through several nested groups. The first
        // entry is kept, comparing case-insensitively, and the list is sorted for a stable order.
        return new GroupExpansion(
            members.DistinctBy(m => m.Account, StringComparer.OrdinalIgnoreCase).OrderBy(m => m.Account, StringComparer.OrdinalIgnoreCase).ToList(),
            null);
    }

    /// <summary>Find den kontoform som SQL Server logger på med: <c>DOMÆNE\brugernavn</c>.</summary>
    /// <param name="member">Medlemmet.</param>
    /// <param name="fallbackDomain">Domænet som gruppen blev fundet i (fallback).</param>
    /// <returns>Kontoen.</returns>
    private static string Account(Principal member, string fallbackDomain)
    {
        try
        {
            // Hverken ConvertToString() eller .Value afslører NetBIOS-domænenavnet – det gør NTAccount.Value.
            if (member.Sid?.Translate(typeof(NTAccount)) is NTAccount translated)
            {
                return translated.Value;
            }
        }
        catch (IdentityNotMappedException)
        {
        }

        // This runs when there is no SID or it cannot be translated. The member is then assumed to
        // be in the group's domain.
        return fallbackDomain + "\\" + member.SamAccountName;
    }

    /// <summary>{Group}: fejlen som Windows gav.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Windows group {Group} could not be unfolded: {Error}")]
    private static partial void LogExpansionFailed(ILogger logger, string group, string error);
}
