/*
 * Discovers SQL Server instances on a host for the setup guide. FindAsync first sends a single UDP
 * request to the host's Browser service and parses the first reply with Parse. On Windows, when
 * the target is the local machine, it then adds instances found only in the registry, keyed by
 * instance name. Browser problems become human-readable notes, while registry failures yield no
 * entries. The result is sorted by server name.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OblaLin.Core.Configuration;

namespace OblaLin.Agent.Configuration;

/// <summary>
/// Finder SQL Server-instanser for setup-guiden (Overvågning-fanen).
///
/// To veje: først SQL Server Browser-tjenesten over UDP (CLNT_UCAST_EX) — den giver navn,
/// version og porte for alle instanser på maskinen i én pakke:
///   ServerName;HOST;InstanceName;MSSQLSERVER;IsClustered;No;Version;15.0.4153.1;tcp;1433;;
///
/// Er værten den lokale maskine, suppleres med instanser fra registreringsdatabasen. Fejl ved
/// læsning af registret ignoreres stille; noter gives kun, når Browser-tjenesten ikke svarer.
/// </summary>
public static class InstanceFinder
{
    /// <summary>Browser-tjenestens faste port.</summary>
    public const int BrowserPort = 1434;

    // CLNT_UCAST_EX med kun typebyte: spørg værten om alle dens instanser.
    private static readonly byte[] AllInstancesRequest = [0x03];

    public static async Task<InstanceDiscoveryResult> FindAsync(string host, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A blank or whitespace host means the local machine, and any other host is trimmed. That
        // name is used for lookup, notes, registry matching and the returned Host.
        var target = string.IsNullOrWhiteSpace(host) ? Environment.MachineName : host.Trim();
        var notes = new List<string>();
        var found = new List<DiscoveredInstance>();

        try
        {
            // AskBrowserAsync returns an empty list on timeout, so a silent Browser ends up in the
            // note below rather than in an exception.
            found.AddRange(await AskBrowserAsync(target, timeout, cancellationToken).ConfigureAwait(false));
            if (found.Count == 0)
            {
                notes.Add($"SQL Server Browser på {target} svarede ikke (UDP {BrowserPort}). Tjenesten kan være stoppet, eller en firewall blokerer. Angiv serveren manuelt.");
            }
        }
        catch (SocketException ex)
        {
            // Covers DNS failures and the HostNotFound thrown by AskBrowserAsync. Cancellation by
            // the caller is not caught here and propagates.
            notes.Add("SQL Server Browser på " + target + " kunne ikke spørges: " + ex.Message);
        }

        // Browser-svaret har forrang; registreringsdatabasen supplerer kun på den lokale maskine.
        if (OperatingSystem.IsWindows() && ServiceAccounts.IsLocal(target, Environment.MachineName))
        {
            foreach (var instance in FromRegistry())
            {
                // Case-insensitive match on instance name, so an instance the Browser already
                // reported keeps its port and version and is not listed twice.
                if (!found.Any(f => string.Equals(f.InstanceName, instance.InstanceName, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(instance);
                }
            }
        }

        // Sorting by Server makes "HOST" come before "HOST\SQLEXPRESS", regardless of the order
        // the Browser or registry reported them.
        return new InstanceDiscoveryResult
        {
            Host = target,
            Instances = found.OrderBy(f => f.Server, StringComparer.OrdinalIgnoreCase).ToList(),
            Notes = notes
        };
    }

    /// <summary>
    /// Sender forespørgslen til Browser-tjenesten og parser det første svar, der modtages inden for tidsgrænsen.
    /// </summary>
    private static async Task<List<DiscoveredInstance>> AskBrowserAsync(string host, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        // Prefers the first IPv4 address and falls back to whatever DNS returned first. An empty
        // lookup throws HostNotFound.
        var ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault() ?? throw new SocketException((int)SocketError.HostNotFound);

        // The socket's address family must match the chosen address, or sending to an IPv6
        // endpoint would fail.
        using var udp = new UdpClient(ip.AddressFamily);
        var endpoint = new IPEndPoint(ip, BrowserPort);
        await udp.SendAsync(AllInstancesRequest, endpoint, cancellationToken).ConfigureAwait(false);

        // A linked source lets the timeout cancel the receive while still telling it apart from
        // cancellation by the caller.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(timeout);
        try
        {
            // Only the first datagram is read, and any later replies are discarded with the
            // socket.
            var answer = await udp.ReceiveAsync(wait.Token).ConfigureAwait(false);
            return Parse(answer.Buffer, host);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter swallows only the timeout, so a caller's cancellation still surfaces.
            return [];   // tidsgrænsen udløb uden svar
        }
    }

    /// <summary>Parser et SVR_RESP-svar. Hver instans slutter med ";;".</summary>
    public static List<DiscoveredInstance> Parse(byte[] response, string host)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Anything shorter than the three-byte header, or not starting with the SVR_RESP type
        // byte, counts as no instances.
        if (response.Length < 3 || response[0] != 0x05)
        {
            return [];
        }

        // Skips the type byte and the two-byte size field and decodes the rest as ASCII.
        var text = Encoding.ASCII.GetString(response, 3, response.Length - 3);
        var instances = new List<DiscoveredInstance>();

        foreach (var segment in text.Split(";;", StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = segment.Split(';');
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Fields alternate key;value, and a trailing key without a value is dropped. TryAdd
            // keeps the first value when a key repeats.
            for (var i = 0; i + 1 < parts.Length; i += 2)
            {
                fields.TryAdd(parts[i], parts[i + 1]);
            }

            // Segments without a non-empty InstanceName, such as trailing fragments, are skipped.
            if (!fields.TryGetValue("InstanceName", out var name) || name.Length == 0)
            {
                continue;
            }

            // Falls back to the queried host when the reply lacks a ServerName.
            var serverName = fields.TryGetValue("ServerName", out var sn) && sn.Length > 0 ? sn : host;
            // NumberStyles.None accepts digits only, so "1433" becomes 1433, while a missing,
            // signed or padded value gives null.
            int? port = fields.TryGetValue("tcp", out var tcp) && int.TryParse(tcp, NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : null;
            instances.Add(new DiscoveredInstance(
                Server: IsDefault(name) ? serverName : serverName + "\\" + name,
                InstanceName: name,
                Version: fields.GetValueOrDefault("Version"),
                TcpPort: port,
                IsClustered: string.Equals(fields.GetValueOrDefault("IsClustered"), "Yes", StringComparison.OrdinalIgnoreCase),
                Source: "SQL Server Browser"));
        }

        return instances;
    }

    /// <summary>
    /// The default instance is addressed by server name alone, without a backslash suffix.
    /// </summary>
    private static bool IsDefault(string instanceName) => string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Læser de installerede instanser fra den lokale maskines registreringsdatabase.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static List<DiscoveredInstance> FromRegistry()
    {
        var instances = new List<DiscoveredInstance>();
        try
        {
            // The 64-bit view is used so a 32-bit process still sees 64-bit instance keys.
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var names = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            // No SQL instance-names key means nothing installed, so the result is an empty list.
            if (names is null)
            {
                return instances;
            }

            foreach (var name in names.GetValueNames())
            {
                var subkey = names.GetValue(name) as string;   // fx MSSQL17.SQLEXPRESS
                // A missing mapping or Setup key leaves Version null, but the instance is still
                // listed.
                using var setup = subkey is null ? null : localMachine.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{subkey}\Setup");
                instances.Add(new DiscoveredInstance(
                    Server: IsDefault(name) ? Environment.MachineName : Environment.MachineName + "\\" + name,
                    InstanceName: name,
                    Version: setup?.GetValue("Version") as string,
                    TcpPort: null,
                    IsClustered: false,
                    Source: "registreringsdatabasen"));
            }
        }
        catch (SecurityException)
        {
            // Manglende rettigheder til HKLM: ingen fund.
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }

        // If an exception stops the loop, instances read before the failure are still returned.
        return instances;
    }
}
