/*
 * Drives the add forms for instances, servers and synthetic checks, plus the support form, through
 * a running web host. Each form is posted with the antiforgery token taken from a page, and each
 * test then checks where the redirect points and what the repository holds. For a refused form,
 * the test loads the redirect target and looks for the message the code put there. Posts without
 * the token must answer 400 and store nothing, and without a licence both the support form and the
 * JSON API refuse.
 */
using System.Net;
using System.Net.Http.Json;

namespace OblaLin.Tests.Web;

/// <summary>The setup and support forms: stored and redirected, refused with the code's own messages.</summary>
public sealed class FormTests(SqlServerFixture server) : WebTest(server)
{
    [Fact]
    public async Task Setup_forms_store_queue_the_agent_and_redirect()
    {
        // Each test starts its own host, and WebAsync migrates the repository before returning it;
        // disposing the host at the end of the method stops it.
        await using var web = await WebAsync();
        // This client keeps cookies, so the antiforgery cookie matches the posted token, and it
        // does not follow redirects, so each Location header can be checked.
        var client = Client(web);

        var instance = await PostFormAsync(client, "/opsaetning/instanser", "/opsaetning/instanser/tilfoej",
            ("name", "SQL02"), ("server", "sql02.corp"), ("authentication", "Windows"), ("encryption", "Mandatory"), ("monitorNew", "true"));
        // Single fails if the name was stored twice or not at all.
        var configured = (await Repository.GetConfiguredInstancesAsync()).Single(i => i.Name == "SQL02");
        // The redirect carries the new row's id and the tilfoejet=1 flag.
        Assert.Equal($"/opsaetning/instanser/{configured.ConfiguredInstanceId}?tilfoejet=1", instance.Headers.Location?.OriginalString);
        // Saving the instance also queues a ConnectionTest request for the agent, keyed by the new
        // id.
        Assert.Equal("ConnectionTest", (await Repository.GetLatestAgentRequestAsync(configured.ConfiguredInstanceId, "ConnectionTest"))?.Kind);

        var server = await PostFormAsync(client, "/servere", "/servere/tilfoej", ("host", "app01.corp"), ("role", "Application"), ("watched", "Spooler, W3SVC"));
        var host = (await Repository.GetWindowsServersAsync()).Single(s => s.Host == "app01.corp");
        // The stored name is built from the host: "app01.corp" gives "APP01", the first label in
        // upper case.
        Assert.Equal(($"/servere/{host.ServerId}?tilfoejet=1", "APP01"), (server.Headers.Location?.OriginalString, host.Name));
        // The comma-and-space list is split, so W3SVC is among the watched services.
        Assert.Contains("W3SVC", host.WatchedServices);

        var check = await PostFormAsync(client, "/syntetiske-tjek", "/syntetiske-tjek/tilfoej",
            ("name", "Intranet"), ("kind", "Tcp"), ("host", "intranet.corp"), ("port", "443"), ("intervalMinutes", "5"), ("timeoutSeconds", ""));
        var stored = (await Repository.GetSyntheticChecksAsync()).Single(c => c.Name == "Intranet");
        // Five minutes are stored as 300 seconds, and the empty timeout field falls back to 15
        // seconds.
        Assert.Equal(($"/syntetiske-tjek/{stored.CheckId}?tilfoejet=1", 300, 15, "intranet.corp"),
            (check.Headers.Location?.OriginalString, stored.IntervalSeconds, stored.TimeoutSeconds, stored.Settings.Host));
        // A new check also queues a SyntheticCheckRun request for the server, keyed by the check
        // id.
        Assert.Equal("SyntheticCheckRun", (await Repository.GetLatestServerRequestAsync("SyntheticCheckRun", stored.CheckId))?.Kind);
    }

    [Fact]
    public async Task Invalid_forms_return_with_the_codes_message()
    {
        await using var web = await WebAsync();
        var client = Client(web);

        // An empty name, then a name already in use (the unique index answers 2601).
        var empty = await PostFormAsync(client, "/syntetiske-tjek", "/syntetiske-tjek/tilfoej", ("name", " "), ("kind", "Tcp"), ("host", "a.corp"), ("port", "80"));
        // A name of one space counts as empty; the redirect leads back to a page that shows the
        // message.
        Assert.Contains("Angiv et navn.", await client.GetStringAsync(empty.Headers.Location!.OriginalString));
        await PostFormAsync(client, "/syntetiske-tjek", "/syntetiske-tjek/tilfoej", ("name", "Web"), ("kind", "Tcp"), ("host", "a.corp"), ("port", "80"));
        // "web" collides with "Web", so names are compared without case, and the message quotes
        // the name as it was posted.
        var twice = await PostFormAsync(client, "/syntetiske-tjek", "/syntetiske-tjek/tilfoej", ("name", "web"), ("kind", "Tcp"), ("host", "b.corp"), ("port", "80"));
        Assert.Contains("Navnet web bruges allerede af et andet tjek.", await client.GetStringAsync(twice.Headers.Location!.OriginalString));

        await PostFormAsync(client, "/opsaetning/instanser", "/opsaetning/instanser/tilfoej", ("name", "SQL03"), ("server", "sql03.corp"));
        // The same instance name is refused even though the server differs.
        var instance = await PostFormAsync(client, "/opsaetning/instanser", "/opsaetning/instanser/tilfoej", ("name", "SQL03"), ("server", "sql04.corp"));
        Assert.Contains("Navnet SQL03 bruges allerede af en anden instans.", await client.GetStringAsync(instance.Headers.Location!.OriginalString));

        await PostFormAsync(client, "/servere", "/servere/tilfoej", ("host", "app02.corp"));
        // The host is compared without case as well.
        var server = await PostFormAsync(client, "/servere", "/servere/tilfoej", ("host", "APP02.corp"));
        Assert.Contains("er allerede tilføjet.", await client.GetStringAsync(server.Headers.Location!.OriginalString));

        // A SQL check with a SQL login needs the agent's key to seal the password.
        var sql = await PostFormAsync(client, "/syntetiske-tjek", "/syntetiske-tjek/tilfoej", ("name", "Sales"), ("kind", "Sql"),
            ("server", "sql01.corp"), ("authentication", "SqlLogin"), ("userName", "probe"), ("password", "pw"), ("encryption", "Optional"));
        // No agent has reported yet, so no key is there to seal the password, and the check is
        // refused.
        Assert.Contains("Agenten har ikke meldt sig endnu", await client.GetStringAsync(sql.Headers.Location!.OriginalString));

        // A form without the page's antiforgery field is refused before anything is stored.
        foreach (var action in new[] { "/opsaetning/instanser/tilfoej", "/servere/tilfoej", "/syntetiske-tjek/tilfoej", "/support" })
        {
            // This post skips the page request, so it carries no __RequestVerificationToken field.
            var forged = await client.PostAsync(action, new FormUrlEncodedContent([KeyValuePair.Create("name", "X"), KeyValuePair.Create("host", "x.corp")]));
            // The route is passed as the failure message, so a failing assertion names it.
            Assert.True(forged.StatusCode == HttpStatusCode.BadRequest, action);
        }
        // The refused posts stored no check named X.
        Assert.DoesNotContain(await Repository.GetSyntheticChecksAsync(), c => c.Name == "X");
    }

    [Fact]
    public async Task Support_cases_stay_closed_without_a_licence()
    {
        await using var web = await WebAsync();
        var client = Client(web);

        // Without a licence, the support page shows the subscription notice.
        Assert.Contains("Supportsager kræver et abonnement", await client.GetStringAsync("/support"));
        // The page hides the form without a licence; a form kept from earlier still posts.
        var filed = await PostFormAsync(client, "/servere", "/support",
            ("title", "Langsom backup"), ("contactName", "Anna"), ("contactEmail", "anna@corp.example"));
        // The token comes from /servere, yet /support accepts it, so the token is not tied to one
        // page; the refusal names the tiers that allow cases.
        Assert.Contains("Supportsager kræver Professional eller Enterprise", await client.GetStringAsync(filed.Headers.Location!.OriginalString));

        // The JSON API is tried with a fresh clientRequestId.
        var api = await client.PostAsJsonAsync("/api/v1/support-cases", new
        {
            clientRequestId = Guid.NewGuid(), title = "Langsom backup", contactName = "Anna", contactEmail = "anna@corp.example",
        });
        Assert.Equal(HttpStatusCode.Forbidden, api.StatusCode);
        // Neither the form nor the API stored a case.
        Assert.Empty(await Repository.GetSupportCasesAsync());
    }
}
