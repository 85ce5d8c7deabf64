/*
 * Contract for opening a cancellable session to a host, plus categories that describe why server
 * access failed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace OblaLin.Servers;
public interface IWindowsServerSource { Task<IWindowsServerSession> ConnectAsync(string host,CancellationToken cancellationToken); }
public enum ServerAccessProblem { Unreachable, AccessDenied, NotAvailable, Timeout, NotSupported, Other }
