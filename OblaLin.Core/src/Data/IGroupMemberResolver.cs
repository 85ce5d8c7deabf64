namespace OblaLin.Core.Data;

/// <summary>
/// Udfolder en gruppe af instanser til dens medlemmer.  <br/>
/// </summary>
public interface IGroupMemberResolver
{
    /// <summary>
    /// Expands one group to its members; cancellable.
    /// </summary>
    Task<GroupExpansion> ExpandAsync(string group, CancellationToken cancellationToken);
}
