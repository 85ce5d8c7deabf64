/*
 * Opens connections through SqlConnectionFactory to two instances and runs InstanceProbe directly,
 * checking what it reads and which capabilities InstanceCapabilities derives from that. The 2016
 * instance is reached with authentication and encryption parsed from the AgentConnectionStrings
 * constants. The 2008 R2 instance uses MonitoredInstance's default target.
 */
using OblaLin.Collectors;
using OblaLin.Connectivity;
using OblaLin.Core.Configuration;
using OblaLin.Core.Instances;

namespace OblaLin.Tests.Collectors;

public sealed class InstanceProbeTests
{
    /// <summary>
    /// A login as the web stores it (the AgentConnectionStrings the agent parses back) reaches the
    /// instance, and the probe reads who it is; the capabilities follow from the version and the
    /// HADR flag, which a 2008 R2 instance does not report.
    /// </summary>
    [Fact]
    public async Task Probe_reads_the_instance_through_a_stored_login()
    {
        await using var sql2016 = new MonitoredInstance("13.0.5026.0", "SELECT 1;", hadrEnabled: true);
        // Each string constant must name a member of the matching enum exactly, or TryParse
        // returns false and the test fails.
        Assert.True(Enum.TryParse(AgentConnectionStrings.SqlLogin, out AuthenticationMode authentication));
        Assert.True(Enum.TryParse(AgentConnectionStrings.Optional, out EncryptionMode encryption));
        Assert.True(Enum.TryParse(AgentConnectionStrings.Windows, out AuthenticationMode _));
        Assert.True(Enum.TryParse(AgentConnectionStrings.Mandatory, out EncryptionMode _));

        // The with expression copies Target and replaces only the two parsed settings.
        await using (var opened = await new SqlConnectionFactory().OpenAsync(
            sql2016.Target with { Authentication = authentication, Encryption = encryption }, CancellationToken.None))
        {
            var info = await InstanceProbe.DetectAsync(opened.Connection, CancellationToken.None);
            Assert.Equal(new SqlServerVersion(13, 0, 5026, 0), info.Version);
            Assert.Equal(SqlServerRelease.SqlServer2016, info.Release);
            // A Developer Edition instance reports the Enterprise engine edition, so the enum and
            // the edition text differ.
            Assert.Equal(EngineEdition.Enterprise, info.EngineEdition);
            Assert.Equal("Developer Edition (64-bit)", info.Edition);
            Assert.Equal("RTM", info.ProductLevel);
            Assert.Null(info.ProductUpdateLevel);
            Assert.True(info.IsHadrEnabled);
            var capabilities = InstanceCapabilities.From(info);
            Assert.True(capabilities.Has(Capability.HadrEnabled));
            // The 13.0.5026 build gets the log info DMV capability but not the last actual plan
            // one.
            Assert.True(capabilities.Has(Capability.LogInfoDmv));
            Assert.False(capabilities.Has(Capability.LastActualPlan));
        }

        await using var sql2008R2 = new MonitoredInstance("10.50.6000.34", "SELECT 1;");
        await using (var opened = await new SqlConnectionFactory().OpenAsync(sql2008R2.Target, CancellationToken.None))
        {
            var info = await InstanceProbe.DetectAsync(opened.Connection, CancellationToken.None);
            Assert.Equal(SqlServerRelease.SqlServer2008R2, info.Release);
            // This version reports no HADR flag, so the property is null rather than false.
            Assert.Null(info.IsHadrEnabled);
            var capabilities = InstanceCapabilities.From(info);
            Assert.True(capabilities.Has(Capability.VolumeStats));
            Assert.False(capabilities.Has(Capability.AvailabilityGroupDmvs));
        }
    }
}
