/*
 * Covers the support-case flow, the outbox of submissions to the hub, the stored hub status and
 * the update status, each read back through the repository. The support test walks one case from
 * request, through sending and a close request, to closed, and then merges cases reported by the
 * hub. The second test checks that the outbox keeps only the newest unsent payload per instance
 * and that the manifest serial never goes down.
 */
using Microsoft.Data.SqlClient;
using OblaLin.Repository;

namespace OblaLin.Tests.Repository;

/// <summary>Support cases, the hub outbox and status, and the update status.</summary>
public sealed class HubTests(SqlServerFixture server) : RepositoryTest(server)
{
    [Fact]
    public async Task Support_cases_go_from_request_to_closed()
    {
        var repository = await MigratedAsync();
        NewSupportRequest request = new(Guid.NewGuid(), "Backup fejler", "Se fund", "Anna", "anna@firma.dk", "12345678", "anna", FindingId: 7, InstanceName: "SQL01");
        var caseId = await repository.AddSupportRequestAsync(request, Now);
        // Adding the same request twice fails on a unique key in the database (SQL error 2601 or
        // 2627), so a retried request cannot create a second case.
        Assert.True((await Assert.ThrowsAsync<SqlException>(() => repository.AddSupportRequestAsync(request, Now))).Number is 2601 or 2627);
        Assert.Equal(caseId, (await repository.GetSupportCaseByRequestIdAsync(request.ClientRequestId))!.CaseId);

        Assert.Equal(caseId, (await repository.GetDueSupportRequestsAsync(Now)).Single().CaseId);
        // Once marked sent with the hub's case reference, the request is no longer due.
        await repository.MarkSupportRequestSentAsync(caseId, "SC-0000001", true, null, Now);
        Assert.Empty(await repository.GetDueSupportRequestsAsync(Now));
        // A 1001-character comment still gives Requested, but the stored close comment reads back
        // as null.
        Assert.Equal(SupportCloseOutcome.Requested, await repository.RequestSupportCloseAsync(caseId, "anna", new string('c', 1001), Now, default));
        var requested = (await repository.GetDueSupportClosesAsync(Now)).Single();
        Assert.Equal((SupportCaseStatus.CloseRequested, "anna", null), (requested.Status, requested.CloseRequestedBy, requested.CloseComment));
        await repository.MarkSupportClosedAsync(caseId, null, "hub", Now);
        // A close request for a case already closed reports AlreadyClosed.
        Assert.Equal(SupportCloseOutcome.AlreadyClosed, await repository.RequestSupportCloseAsync(caseId, "anna", null, Now, default));

        // A case the hub opened itself becomes a row of its own; a known one is matched by reference.
        await repository.SyncSupportCasesAsync([new HubSupportCase("SC-0000002", "Opdatering", true, Now.UtcDateTime, null, "Hub", null),
            new HubSupportCase("SC-0000001", null, true, Now.UtcDateTime, null, "Hub", request.ClientRequestId)], Now);
        // The sync brings the closed case back among the open ones and keeps its stored title,
        // since the hub sent a null title for it.
        var (open, more) = await repository.SearchSupportCasesAsync(SupportCaseStatus.Open, null, null, 0, 10);
        Assert.False(more);
        Assert.Equal(["Backup fejler", "Opdatering"], open.Select(c => c.Title).Order());
    }

    [Fact]
    public async Task Hub_outbox_status_and_update_status_read_back()
    {
        var repository = await MigratedAsync();
        await repository.SaveHubStatusAsync(new HubStatusRow { Enabled = true, HubUrl = "https://hub.example", LicenseState = "Valid", LicensePlan = "Professional", UpdatedAt = Now.UtcDateTime });
        // A newer payload for the same instance replaces the unsent one.
        await repository.EnqueueSubmissionAsync("SQL01", Guid.NewGuid(), "{\"v\":1}", Now.AddMinutes(-1));
        await repository.EnqueueSubmissionAsync("SQL01", Guid.NewGuid(), "{\"v\":2}", Now);
        var hub = (await repository.GetHubStatusAsync())!;
        // The two enqueues leave one pending submission, and the valid license allows support
        // cases.
        Assert.Equal((1, true), (hub.Pending, hub.AllowsSupportCases));
        var due = (await repository.GetDueSubmissionsAsync(Now)).Single();
        Assert.Equal("{\"v\":2}", due.Payload);
        // After the failure is marked, nothing counts as pending, the error text is kept and the
        // submission stays without a sent time.
        await repository.MarkSubmissionFailedAsync(due.OutboundId, "503", Now, null);
        hub = (await repository.GetHubStatusAsync())!;
        Assert.Equal((0, "503"), (hub.Pending, hub.LastError));
        Assert.Null((await repository.GetLatestSubmissionsAsync()).Single().SentAt);

        // The manifest serial only goes up; it is kept when the status row is saved.
        Assert.Equal(7, await repository.ManifestSerialAsync(7));
        Assert.Equal(7, await repository.ManifestSerialAsync(5));
        await repository.SaveUpdateStatusAsync(new UpdateStatusRow
        {
            Feed = null, Mode = "Automatic", InstalledVersion = "1.4.0", RulePackVersion = "2026.1", LastCheckAt = Now.UtcDateTime, UpdatedAt = Now.UtcDateTime,
        });
        var update = (await repository.GetUpdateStatusAsync())!;
        // Saving the status row leaves the serial at 7, and a null feed reads back with the
        // default channel.
        Assert.Equal(((string?)null, InsightRepository.DefaultChannel, "Automatic", "1.4.0", "2026.1", 7L), (update.Feed, update.Channel, update.Mode, update.InstalledVersion, update.RulePackVersion, update.ManifestSerial));
    }
}
