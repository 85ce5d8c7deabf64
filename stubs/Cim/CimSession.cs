// Stand-in for Microsoft.Management.Infrastructure: sessions and their options; every operation is answered from the host's description (HostDescription).
using Microsoft.Management.Infrastructure.Options;

namespace Microsoft.Management.Infrastructure
{
    /// <summary>
    /// A session to one host over WS-Man or DCOM (by the options it was created with; none: the
    /// local machine). Like the real client it connects lazily: an unknown host fails at the first
    /// operation.
    /// </summary>
    public sealed class CimSession : IDisposable
    {
        private readonly string _host;
        private readonly string? _protocol;

        private CimSession(string? computerName, string? protocol)
        {
            _host = string.IsNullOrWhiteSpace(computerName) ? "localhost" : computerName;
            _protocol = protocol;
        }

        public static CimSession Create(string? computerName) => new(computerName, null);

        /// <summary>
        /// Only the options' type matters in this stub; Timeout, PacketPrivacy and PacketIntegrity
        /// have no effect, unlike the real client, which applies them to the connection.
        /// </summary>
        public static CimSession Create(string? computerName, CimSessionOptions sessionOptions) =>
            new(computerName, sessionOptions is DComSessionOptions ? HostDescription.Dcom : HostDescription.WsMan);

        public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression, CimOperationOptions? operationOptions)
        {
            // Only the cancellation token is checked, and only once before the call; the real
            // client also applies the operation Timeout and can cancel an operation under way.
            operationOptions?.CancellationToken?.ThrowIfCancellationRequested();
            HostDescription host = HostDescription.Connect(_host, _protocol);
            if (!string.Equals(queryDialect, "WQL", StringComparison.OrdinalIgnoreCase))
            {
                throw new CimException(NativeErrorCode.QueryLanguageNotSupported, 0x80041018, "Invalid query language");
            }

            return host.Query(namespaceName, WqlQuery.Parse(queryExpression));
        }

        public CimMethodResult InvokeMethod(string namespaceName, string className, string methodName, CimMethodParametersCollection methodParameters, CimOperationOptions? operationOptions)
        {
            operationOptions?.CancellationToken?.ThrowIfCancellationRequested();
            return HostDescription.Connect(_host, _protocol).Invoke(namespaceName, className, methodName, methodParameters);
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Management.Infrastructure.Options
{
    public class CimSessionOptions : IDisposable
    {
        public TimeSpan Timeout { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class WSManSessionOptions : CimSessionOptions;

    public sealed class DComSessionOptions : CimSessionOptions
    {
        public bool PacketPrivacy { get; set; }

        public bool PacketIntegrity { get; set; }
    }

    public sealed class CimOperationOptions : IDisposable
    {
        public TimeSpan Timeout { get; set; }

        public CancellationToken? CancellationToken { get; set; }

        public void Dispose()
        {
        }
    }
}
