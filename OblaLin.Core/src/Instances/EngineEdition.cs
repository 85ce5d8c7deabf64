/*
 * Values match the integers the server reports, so a raw value casts directly; 7 and 10 have no
 * member.
 */
namespace OblaLin.Core.Instances;

/// <summary>
/// Produkttype efter `SERVERPROPERTY('EngineEdition')`.  <br/>
/// </summary>
public enum EngineEdition
{
    Unknown = 0,
    PersonalOrDesktop = 1,
    Standard = 2,
    Enterprise = 3,
    Express = 4,
    AzureSqlDatabase = 5,
    AzureSynapse = 6,
    AzureSqlManagedInstance = 8,
    AzureSqlEdge = 9,
    AzureSynapseServerless = 11,
    FabricSqlDatabase = 12,
}
