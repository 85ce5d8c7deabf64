using System;
using System.Collections.Generic;
using OblaLin.Core.Data;

namespace OblaLin.Reports;

/// <summary>One metric's verdict: a traffic light, a one-sentence read, and the next step.</summary>
public sealed record Assessment(
	AssessmentLevel Level,
	string Summary,
	string NextStep = null,
	string Link = null)
{
	public string LevelText => MetricAssessment.LevelText(Level);
}

/// <summary>
/// The precomputed values (buffer pool, recent batch-request and CPU history) the
/// DBA rule set needs to assess a server, gathered by the host from the repository.
/// </summary>
public sealed record MetricContext(
	double? BufferPoolGb = null,
	bool? MaxServerMemorySet = null,
	IReadOnlyList<Repository.MetricPoint> BatchRequests = null,
	IReadOnlyList<Repository.MetricPoint> CpuSql = null,
	IReadOnlyList<Repository.MetricPoint> CpuOther = null)
{
	// Max memory: the MAX SERVER MEMORY limit when set below the int.MaxValue ceiling,
	// capped at the instance's physical memory; else the instance's physical memory.
	public static MetricContext From(
		ConfigurationSnapshot configuration,
		ServerSnapshot server,
		IReadOnlyList<Repository.MetricPoint> batchRequests = null,
		IReadOnlyList<Repository.MetricPoint> cpuSql = null,
		IReadOnlyList<Repository.MetricPoint> cpuOther = null)
	{
		long? configured = configuration?.Find("max server memory (MB)")?.ValueInUse;
		// A limit at or above int.MaxValue counts as not set; a missing setting gives null rather
		// than false.
		bool? memorySet = configured.HasValue ? configured < int.MaxValue : null;
		long? mb = memorySet == true
			? configured
			: server?.PhysicalMemoryMb is > 0 ? server.PhysicalMemoryMb : null;
		double? megabytes = mb is { } m ? m : null;

		// The cap applies only to a configured limit, so 16384 MB set on an 8192 MB host gives
		// 8192.
		if (memorySet == true && server?.PhysicalMemoryMb is > 0)
		{
			megabytes = Math.Min(megabytes.Value, server.PhysicalMemoryMb.Value);
		}

		// The value is in megabytes, so 8192 becomes 8 GB.
		double? gb = megabytes / 1024d;
		return new MetricContext(gb, memorySet, batchRequests, cpuSql, cpuOther);
	}
}
