/*
 * Renders the setup page for monitored SQL Server instances: a table of configured servers with a
 * per-server database summary and status, and, only for users who may change the setup, a form to
 * add a server and a form that asks the agent to find instances. OnInitializedAsync loads every
 * field once from the repository before the first render, and BuildRenderTree only reads those
 * fields and the query parameters. The forms post elsewhere, and results come back through query
 * parameters: an error text, a removal flag, a server to prefill, or the id of an agent discovery
 * request whose result is shown here.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using OblaLin.Core.Configuration;
using OblaLin.Repository;
using OblaLin.Web;

namespace OblaLin.Web.Components.Pages;

[Route("/opsaetning/instanser")]
public class InstanceSetupPage : ComponentBase
{
    /// <summary>
    /// Configured instances in repository order; the table and the "already monitored" check in the
    /// discovery results both read this list.
    /// </summary>
    IReadOnlyList<ConfiguredInstanceRow> _instances = [];
    /// <summary>
    /// Starts as an empty lookup rather than null, so DatabaseSummary can index it by instance id
    /// without a null check; an ILookup returns an empty sequence for a key it does not hold.
    /// </summary>
    ILookup<int, ConfiguredDatabaseRow> _databases = Array.Empty<ConfiguredDatabaseRow>().ToLookup(d => d.ConfiguredInstanceId);
    AgentKeyRow? _agentKey;

    // The instance search whose result is shown below the server list.
    AgentRequestRow? _search;
    /// <summary>
    /// Parsed result of _search; stays null when no matching discovery request was loaded.
    /// </summary>
    InstanceDiscoveryResult? _found;
    /// <summary>
    /// False whenever no HttpContext is available, so the page then falls back to the read-only
    /// view.
    /// </summary>
    bool _mayChange;

    /// <summary>
    /// Supplies the current user for the permission check in OnInitializedAsync.
    /// </summary>
    [CascadingParameter] HttpContext? Http { get; set; }
    /// <summary>
    /// Error text from a failed post. It is shown with AddContent, so it is rendered as encoded
    /// text, not markup.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fejl")] public string? Fejl { get; set; }
    /// <summary>
    /// Only the value 1 shows the "no longer monitored" notice; any other value is ignored.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fjernet")] public int? Fjernet { get; set; }
    /// <summary>
    /// Prefills the server field of the add form; the "Tilføj" links in the discovery table set it.
    /// </summary>
    [SupplyParameterFromQuery(Name = "server")] public string? Server { get; set; }
    /// <summary>
    /// Id of an agent request whose result should be shown under the server list.
    /// </summary>
    [SupplyParameterFromQuery(Name = "soegning")] public long? Soegning { get; set; }

    [Inject] IOptions<WebOptions> Options { get; set; } = default!;
    [Inject] Display Display { get; set; } = default!;
    [Inject] InsightRepository Repository { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // The repository calls run one after another, and all of them finish before the first
        // render.
        _instances = await Repository.GetConfiguredInstancesAsync();
        var databases = await Repository.GetAllDatabaseChoicesAsync();
        _databases = databases.ToLookup(d => d.ConfiguredInstanceId);
        _agentKey = await Repository.GetCurrentAgentKeyAsync();
        // Both Http and the options decide this; a missing context means no change rights.
        _mayChange = Http is not null && InstanceSetup.MayChange(Http.User, Options.Value);

        // A request id is only used when that request exists and its Kind is "InstanceDiscovery";
        // any other id is ignored and no search block is shown.
        if (Soegning is { } id &&
            await Repository.GetAgentRequestAsync(id) is { Kind: "InstanceDiscovery", } search)
        {
            _search = search;
            _found = AgentRequestJson.Deserialize<InstanceDiscoveryResult>(search.Result);
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals, unique per call site and increasing in source order,
    /// which lets the renderer match elements across renders; reusing or reordering them within a
    /// loop body would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Servere og databaser · OblaLin Pro")));
        __builder.CloseComponent();

        // While the agent has not finished, a meta refresh reloads the whole page every 2 seconds,
        // so OnInitializedAsync fetches the request again; once IsFinished is true the tag is no
        // longer emitted and reloading stops.
        if (_search is { IsFinished: false })
        {
            __builder.OpenComponent<HeadContent>(3);
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)(head => head.AddMarkupContent(5, "<meta http-equiv=\"refresh\" content=\"2\">")));
            __builder.CloseComponent();
        }

        __builder.AddMarkupContent(6, "<h1>Servere og databaser</h1>\n");
        __builder.AddMarkupContent(7, "<p class=\"lead\">De SQL Server-instanser, OblaLin overvåger. Tilføj en server, så finder agenten alle de databaser, den kan se, og I vælger, hvilke der skal overvåges. Forbindelsestest og søgning udføres af agenten med dens egen konto, præcis som overvågningen.</p>");

        if (Fjernet == 1)
        {
            __builder.AddMarkupContent(8, "<p class=\"notice ok\" role=\"status\">Serveren overvåges ikke længere. Det, der allerede er indsamlet, er bevaret.</p>");
        }

        if (!string.IsNullOrEmpty(Fejl))
        {
            __builder.OpenElement(9, "p");
            __builder.AddAttribute(10, "class", "notice bad");
            __builder.AddAttribute(11, "role", "alert");
            __builder.AddContent(12, Fejl);
            __builder.CloseElement();
        }

        var options = Options.Value;
        // Users without change rights get a read-only notice with the text on who may change it.
        // Users with rights see the same explanation, muted, only when no admin group names are
        // configured and authentication is not "None".
        if (!_mayChange)
        {
            __builder.OpenElement(13, "p");
            __builder.AddAttribute(14, "class", "notice");
            __builder.AddAttribute(15, "role", "note");
            __builder.AddMarkupContent(16, "Du kan se opsætningen, men kun administratorer kan ændre den. ");
            __builder.AddContent(17, InstanceSetup.WhoMayChangeText(options));
            __builder.CloseElement();
        }
        else if (options.AdminGroupNames.Count == 0 && !string.Equals(options.Authentication, "None", StringComparison.OrdinalIgnoreCase))
        {
            __builder.OpenElement(18, "p");
            __builder.AddAttribute(19, "class", "muted");
            __builder.AddAttribute(20, "role", "note");
            __builder.AddContent(21, InstanceSetup.WhoMayChangeText(options));
            __builder.CloseElement();
        }

        // Without a current agent key, the page warns that tests, discovery and SQL-login
        // passwords need a running agent.
        if (_agentKey is null)
        {
            __builder.AddMarkupContent(22, "<div class=\"alert warn\"><strong>Agenten har ikke meldt sig endnu.</strong>\n        <p>Forbindelsestest, søgning efter databaser og SQL-login-adgangskoder kræver, at OblaLin Agent version 1.3 eller nyere kører mod samme repository.</p></div>");
        }

        __builder.OpenElement(23, "section");
        __builder.AddAttribute(24, "class", "card");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "card-head");
        __builder.AddMarkupContent(27, "<h2>Overvågede servere</h2>");
        __builder.OpenElement(28, "span");
        __builder.AddAttribute(29, "class", "muted");
        // Counts only instances that are not paused, e.g. 4 instances with 1 paused shows "3
        // aktive".
        __builder.AddContent(30, _instances.Count(i => !i.Paused));
        __builder.AddContent(31, " aktive");
        __builder.CloseElement();
        __builder.CloseElement();

        if (_instances.Count == 0)
        {
            __builder.OpenElement(32, "p");
            __builder.AddAttribute(33, "class", "empty");
            __builder.AddContent(34, "Der er ingen servere endnu. ");
            // Read-only users get just the first sentence, because they cannot use the add form.
            __builder.AddContent(35, _mayChange ? "Tilføj den første nedenfor." : string.Empty);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(36, "table");
            __builder.AddMarkupContent(37, "<thead><tr><th>Navn</th><th>Server</th><th>Godkendelse</th><th>Databaser</th><th>Status</th><th>Kilde</th></tr></thead>\n            ");
            __builder.OpenElement(38, "tbody");
            foreach (var instance in _instances)
            {
                __builder.OpenElement(39, "tr");

                __builder.OpenElement(40, "td");
                __builder.OpenElement(41, "a");
                // The name links to the per-instance detail page built from the instance id.
                __builder.AddAttribute(42, "href", InstanceSetupEndpoints.DetailPage(instance.ConfiguredInstanceId));
                __builder.AddContent(43, instance.Name);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(44, "\n                        ");

                __builder.OpenElement(45, "td");
                __builder.AddAttribute(46, "class", "mono");
                __builder.AddContent(47, instance.DataSource);
                __builder.CloseElement();
                __builder.AddMarkupContent(48, "\n                        ");

                __builder.OpenElement(49, "td");
                __builder.AddContent(50, InstanceSetup.AuthenticationText(instance));
                __builder.CloseElement();
                __builder.AddMarkupContent(51, "\n                        ");

                __builder.OpenElement(52, "td");
                __builder.AddContent(53, DatabaseSummary(instance));
                __builder.CloseElement();
                __builder.AddMarkupContent(54, "\n                        ");

                __builder.OpenElement(55, "td");
                // Status badges are checked in priority order: a credential error wins over
                // paused, and paused wins over monitored. The error text itself goes only into the
                // title tooltip.
                if (instance.CredentialError is not null)
                {
                    __builder.OpenElement(56, "span");
                    __builder.AddAttribute(57, "class", "badge sev-critical");
                    __builder.AddAttribute(58, "title", instance.CredentialError);
                    __builder.AddContent(59, "Adgangskode skal indtastes igen");
                    __builder.CloseElement();
                }
                else if (instance.Paused)
                {
                    __builder.AddMarkupContent(60, "<span class=\"badge sev-medium\">På pause</span>");
                }
                else
                {
                    __builder.AddMarkupContent(61, "<span class=\"badge sev-ok\">Overvåges</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(62, "\n                        ");

                __builder.OpenElement(63, "td");
                // Rows that come from the configuration file are labelled differently from ones
                // added through the web.
                __builder.AddContent(64, instance.FromConfigFile ? "fra konfigurationsfil" : "OblaLin Web");
                __builder.CloseElement();

                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // Read-only users stop here, after the servers section is closed, so neither form nor any
        // discovery result is rendered for them and the tree stays balanced.
        if (!_mayChange)
        {
            return;
        }

        __builder.OpenElement(65, "section");
        __builder.AddAttribute(66, "class", "panel");
        __builder.AddAttribute(67, "id", "tilfoej");
        __builder.AddMarkupContent(68, "<h2>Tilføj server</h2>\n        ");
        // Posts with an antiforgery token; the field names server, port, name, authentication,
        // userName, password, encryption, trustServerCertificate and monitorNew are what the post
        // carries.
        __builder.OpenElement(69, "form");
        __builder.AddAttribute(70, "method", "post");
        __builder.AddAttribute(71, "action", "/opsaetning/instanser/tilfoej");
        __builder.AddAttribute(72, "class", "support-form");
        __builder.OpenComponent<AntiforgeryToken>(73);
        __builder.CloseComponent();
        __builder.AddMarkupContent(74, "\n            ");

        __builder.OpenElement(75, "div");
        __builder.AddAttribute(76, "class", "support-contact");
        __builder.OpenElement(77, "label");
        __builder.AddContent(78, "Server ");
        __builder.OpenElement(79, "input");
        __builder.AddAttribute(80, "name", "server");
        __builder.AddAttribute(81, "required");
        __builder.AddAttribute(82, "maxlength", ServerAddress.MaxServerLength);
        // Prefilled from the server query parameter, e.g. after following a "Tilføj" link from the
        // discovery table.
        __builder.AddAttribute(83, "value", Server);
        __builder.AddAttribute(84, "placeholder", "sql01 eller sql01\\PROD");
        __builder.AddAttribute(85, "autocomplete", "off");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(86, "\n                ");
        // The port is limited in the browser to digits and at most 5 characters; leaving it empty
        // is allowed.
        __builder.AddMarkupContent(87, "<label>Port (valgfri) <input name=\"port\" inputmode=\"numeric\" pattern=\"[0-9]*\" maxlength=\"5\" placeholder=\"1433\"></label>\n                ");
        __builder.AddMarkupContent(88, "<label>Navn i OblaLin (valgfrit) <input name=\"name\" maxlength=\"128\" placeholder=\"som servernavnet\"></label>");
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\n            ");

        __builder.OpenElement(90, "div");
        __builder.AddAttribute(91, "class", "support-contact");
        __builder.OpenElement(92, "label");
        __builder.AddMarkupContent(93, "Godkendelse\n                    ");
        __builder.OpenElement(94, "select");
        __builder.AddAttribute(95, "name", "authentication");
        __builder.OpenElement(96, "option");
        __builder.AddAttribute(97, "value", "Windows");
        // Windows authentication is the preselected option, so no password is needed unless
        // SQL-login is chosen.
        __builder.AddAttribute(98, "selected");
        __builder.AddContent(99, "Windows (agentens tjenestekonto)");
        __builder.CloseElement();
        __builder.AddMarkupContent(100, "\n                        ");
        __builder.OpenElement(101, "option");
        __builder.AddAttribute(102, "value", "SqlLogin");
        __builder.AddContent(103, "SQL-login");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(104, "\n                ");
        __builder.AddMarkupContent(105, "<label>SQL-login (kun ved SQL-login) <input name=\"userName\" maxlength=\"128\" autocomplete=\"off\"></label>\n                ");
        __builder.AddMarkupContent(106, "<label>Adgangskode (kun ved SQL-login) <input name=\"password\" type=\"password\" maxlength=\"256\" autocomplete=\"new-password\"></label>");
        __builder.CloseElement();
        __builder.AddMarkupContent(107, "\n            ");

        __builder.OpenElement(108, "div");
        __builder.AddAttribute(109, "class", "support-contact");
        __builder.OpenElement(110, "label");
        __builder.AddMarkupContent(111, "Kryptering\n                    ");
        __builder.OpenElement(112, "select");
        __builder.AddAttribute(113, "name", "encryption");
        __builder.OpenElement(114, "option");
        __builder.AddAttribute(115, "value", "Mandatory");
        // Mandatory encryption is preselected; Optional is offered only for old instances.
        __builder.AddAttribute(116, "selected");
        __builder.AddMarkupContent(117, "Påkrævet");
        __builder.CloseElement();
        __builder.AddMarkupContent(118, "\n                        ");
        __builder.OpenElement(119, "option");
        __builder.AddAttribute(120, "value", "Optional");
        __builder.AddContent(121, "Valgfri (kun til gamle instanser, fx SQL Server 2005)");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(122, "\n                ");
        // Each checkbox sends "true" only when ticked; when unticked the field is absent from the
        // post.
        __builder.AddMarkupContent(123, "<label class=\"check\"><span><input type=\"checkbox\" name=\"trustServerCertificate\" value=\"true\"> Stol på servercertifikatet (selvsigneret)</span></label>\n                ");
        __builder.AddMarkupContent(124, "<label class=\"check\"><span><input type=\"checkbox\" name=\"monitorNew\" value=\"true\"> Overvåg automatisk nye databaser</span></label>");
        __builder.CloseElement();
        __builder.AddMarkupContent(125, "\n            ");
        __builder.AddMarkupContent(126, "<p class=\"muted\">Adgangskoden krypteres med agentens offentlige nøgle, så kun agenten kan læse den. Den vises aldrig igen, heller ikke i API'et. Windows-godkendelse er at foretrække: så bruges agentens tjenestekonto, og der gemmes ingen adgangskode.</p>\n            ");
        __builder.AddMarkupContent(127, "<button type=\"submit\" class=\"button\">Tilføj og test forbindelsen</button>");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(128, "section");
        __builder.AddAttribute(129, "class", "panel");
        __builder.AddAttribute(130, "id", "find");
        __builder.AddMarkupContent(131, "<h2>Find instanser</h2>\n        ");
        __builder.AddMarkupContent(132, "<p class=\"muted\">Agenten spørger SQL Server Browser på computeren (UDP 1434) og, på sin egen computer, registreringsdatabasen. Instanser, der er skjult eller bag en firewall, findes ikke; dem kan I tilføje manuelt.</p>\n        ");
        // Posts the host to the discovery endpoint; an empty host means the agent's own computer.
        __builder.OpenElement(133, "form");
        __builder.AddAttribute(134, "method", "post");
        __builder.AddAttribute(135, "action", "/opsaetning/find-instanser");
        __builder.AddAttribute(136, "class", "window-form");
        __builder.OpenComponent<AntiforgeryToken>(137);
        __builder.CloseComponent();
        __builder.AddMarkupContent(138, "\n            ");
        __builder.AddMarkupContent(139, "<label>Computer (tom: agentens egen) <input name=\"host\" maxlength=\"256\" placeholder=\"sql01.firma.local\"></label>\n            ");
        __builder.AddMarkupContent(140, "<button type=\"submit\" class=\"button\">Find instanser</button>");
        __builder.CloseElement();

        // The search result renders inside the find section; the section is closed only after it.
        if (_search is { } search)
        {
            __builder.OpenElement(141, "p");
            __builder.AddAttribute(142, "class", "muted");
            // Status text is computed against the current UTC time at render, so it changes with
            // each 2-second refresh.
            __builder.AddContent(143, InstanceSetup.StatusText(search, DateTime.UtcNow));
            __builder.CloseElement();

            if (search.Error is { } error)
            {
                __builder.OpenElement(144, "p");
                __builder.AddAttribute(145, "class", "notice bad");
                __builder.AddContent(146, error);
                __builder.CloseElement();
            }

            if (_found is { } found)
            {
                // Notes from the agent are shown before the table, even when no instances were
                // found.
                foreach (var note in found.Notes)
                {
                    __builder.OpenElement(147, "p");
                    __builder.AddAttribute(148, "class", "muted");
                    __builder.AddContent(149, note);
                    __builder.CloseElement();
                }

                if (found.Instances.Count > 0)
                {
                    __builder.OpenElement(150, "table");
                    __builder.AddMarkupContent(151, "<thead><tr><th>Server</th><th>Version</th><th>TCP-port</th><th>Fundet via</th><th></th></tr></thead>\n                        ");
                    __builder.OpenElement(152, "tbody");
                    foreach (var discovered in found.Instances)
                    {
                        __builder.OpenElement(153, "tr");

                        __builder.OpenElement(154, "td");
                        __builder.AddAttribute(155, "class", "mono");
                        __builder.AddContent(156, discovered.Server);
                        __builder.AddContent(157, discovered.IsClustered ? " (cluster)" : "");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(158, "\n                                    ");

                        __builder.OpenElement(159, "td");
                        // A known version shows the release name from Display followed by the raw
                        // version in parentheses; a missing version shows a dash.
                        __builder.AddContent(160, discovered.Version is { } version
                            ? Display.Release(version, null) + " (" + version + ")"
                            : "–");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(161, "\n                                    ");

                        __builder.OpenElement(162, "td");
                        __builder.AddAttribute(163, "class", "num");
                        // The port is formatted with the invariant culture; a null port shows a
                        // dash.
                        __builder.AddContent(164, discovered.TcpPort?.ToString(CultureInfo.InvariantCulture) ?? "–");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(165, "\n                                    ");

                        __builder.OpenElement(166, "td");
                        __builder.AddContent(167, discovered.Source);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(168, "\n                                    ");

                        __builder.OpenElement(169, "td");
                        // Matching is a case-insensitive comparison of the whole server string, so
                        // "SQL01\PROD" matches "sql01\prod", but "sql01" does not match
                        // "sql01.firma.local".
                        if (_instances.Any(i => string.Equals(i.Server, discovered.Server, StringComparison.OrdinalIgnoreCase)))
                        {
                            __builder.AddMarkupContent(170, "<span class=\"muted\">Overvåges allerede</span>");
                        }
                        else
                        {
                            __builder.OpenElement(171, "a");
                            // Escapes the server for the query string, e.g. "sql01\PROD" becomes
                            // "sql01%5CPROD". The link reloads this page with the add form
                            // prefilled, and the #tilfoej fragment scrolls to that form.
                            __builder.AddAttribute(172, "href", "/opsaetning/instanser?server=" + Uri.EscapeDataString(discovered.Server) + "#tilfoej");
                            __builder.AddMarkupContent(173, "Tilføj");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();

                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
        }
        // Closes the find section opened before the discovery form.
        __builder.CloseElement();
    }

    /// <summary>
    /// Builds the text for the Databaser column from this instance's non-system databases that are
    /// not gone.
    /// </summary>
    string DatabaseSummary(ConfiguredInstanceRow instance)
    {
        var chosen = _databases[instance.ConfiguredInstanceId].Where(d => !d.Gone && !d.IsSystem).ToList();
        // With no such databases: "Alle (også nye)" if new databases are monitored automatically,
        // "Ikke søgt endnu" if no discovery has run, otherwise "Ingen brugerdatabaser".
        if (chosen.Count == 0)
        {
            return instance.MonitorNewDatabases
                ? "Alle (også nye)"
                : instance.LastDiscoveryAt is null ? "Ikke søgt endnu" : "Ingen brugerdatabaser";
        }
        var monitored = chosen.Count(d => d.Monitored);
        // For example, 5 chosen and 5 monitored with automatic monitoring gives "Alle 5 (også
        // nye)". With 3 of 5 monitored it gives "3 af 5 (og nye)", and without automatic
        // monitoring just "3 af 5".
        return instance.MonitorNewDatabases && monitored == chosen.Count
            ? $"Alle {chosen.Count} (også nye)"
            : $"{monitored} af {chosen.Count}" + (instance.MonitorNewDatabases ? " (og nye)" : string.Empty);
    }
}
