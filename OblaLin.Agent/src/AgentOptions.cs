using System.ComponentModel.DataAnnotations;
using OblaLin.Collectors;
using OblaLin.Repository;
using OblaLin.Updates;

namespace OblaLin.Agent;

public sealed class AgentOptions
{
	public const string SectionName = "OblaLin";

	/// <summary>
	/// Hvor lang tid agenten går i dvale mellem runder.
	/// </summary>
	public TimeSpan Tick { get; set; } = TimeSpan.FromSeconds(15);

	/// <summary>
	/// Hvor mange instanser der kan være under overvågning på én gang.
	/// </summary>
	public int MaxParallelInstances { get; set; } = 4;

	/// <summary>
	/// Overskriver intervallet for en enkelt forespørgsel, nøglet på forespørgselsnavnet.
	/// </summary>
	public IDictionary<string, TimeSpan> CollectorIntervals { get; } =
		new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);

	public RepositoryOptions Repository { get; set; } = new();

	public RetentionOptions Retention { get; set; } = new();

	public PrivilegeOptions Privileges { get; set; } = new();

	public TopSqlOptions TopSql { get; set; } = new();

	public ErrorLogOptions ErrorLog { get; set; } = new();

	public ActivityOptions Activity { get; set; } = new();

	public TempdbOptions Tempdb { get; set; } = new();

	public DynamicsAxOptions DynamicsAx { get; set; } = new();

	/// <summary>
	/// Get-only, so configuration binding adds to this existing list instead of replacing it.
	/// </summary>
	public IList<MonitoredInstance> Instances { get; } = [];
}
