/*
 * Request body holding a single Host string, marked required for data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace OblaLin.Web.Api;

public sealed record InstanceDiscoveryBody([Required] string Host);
