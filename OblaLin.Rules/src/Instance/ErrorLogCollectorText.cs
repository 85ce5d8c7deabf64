/*
 * Holds a Danish message explaining that reading the error log needs the securityadmin role, why
 * the agent lacks it by default, and how to grant it.
 */
namespace OblaLin.Rules.Instance;

internal static class ErrorLogCollectorText
{
    public const string NeedsErrorLog = "Langsom I/O (833) og stack dumps står kun i selve fejlloggen (xp_readerrorlog), som kræver serverrollen securityadmin; ALTER TRACE er ikke nok. OblaLin giver ikke agenten securityadmin som standard, fordi rollen kan tildele rettigheder. Ønskes det alligevel: ALTER SERVER ROLE securityadmin ADD MEMBER [agentens login]; (SQL Server 2005-2008 R2: EXEC sp_addsrvrolemember N'agentens login', N'securityadmin';)";
}
