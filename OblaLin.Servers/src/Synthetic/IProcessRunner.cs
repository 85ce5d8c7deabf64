/*
 * Abstractions for finding a business connector installation, which may return null, and for
 * running an external process with arguments, environment, timeout and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OblaLin.Servers.Synthetic;
public interface IBusinessConnectorLocator { BusinessConnectorInstallation? Find(); }
public interface IProcessRunner { Task<ProcessResult> RunAsync(string fileName,IReadOnlyList<string> arguments,IReadOnlyDictionary<string,string> environment,TimeSpan timeout,CancellationToken cancellationToken); }
