/*
 * Renders the detail page for one configured SQL Server instance as a hand-built render tree
 * rather than Razor markup. OnInitializedAsync loads everything once into private fields: the
 * instance row, its database rows, the latest connection-test and database-discovery agent
 * requests, the parsed test result, the grant script, and whether the current user may make
 * changes. BuildRenderTree only reads those fields and then calls the connection, grant and
 * database section helpers in that order. Every change is a plain HTML form that posts to an
 * address built by ActionUrl and carries its own antiforgery token. The query-string parameters
 * only choose which confirmation or error text is shown above the sections.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using OblaLin.Core.Configuration;
using OblaLin.Repository;
using OblaLin.Reports;

namespace OblaLin.Web.Components.Pages;

/// <summary>
/// Ændre en konfigureret server: forbindelse, godkendelse, GRANT-script,
/// forbindelsestest, databasesøgning og valg af databaser. De skrivende
/// handlinger sendes som formularer (POST) til adresser under siden, hvor
/// sidste led angiver handlingen. Findes instansen ikke, svares der med
/// status 404 og en kort side om det.
/// </summary>
[Route("/opsaetning/instanser/{Id:int}")]
public class InstanceSetupDetail : ComponentBase
{
    /// <summary>
    /// Null after initialization means Id matched no instance. BuildRenderTree then draws only the
    /// not-found page, and none of the other fields are loaded.
    /// </summary>
    private ConfiguredInstanceRow? _instance;
    /// <summary>
    /// Latest agent request of kind "ConnectionTest", or null when none exists. Its IsFinished flag
    /// drives the auto-refresh, and its Result JSON is parsed into _testResult.
    /// </summary>
    private AgentRequestRow? _test;
    /// <summary>
    /// Latest "DatabaseDiscovery" request. The page uses only its IsFinished flag and its status
    /// text; null counts as nothing running.
    /// </summary>
    private AgentRequestRow? _discovery;
    /// <summary>
    /// Starts as an empty list so the database section can test Count without a null check, even on
    /// the not-found path where it is never loaded.
    /// </summary>
    private IReadOnlyList<ConfiguredDatabaseRow> _databases = [];
    /// <summary>
    /// Parsed once from _test.Result. BuildTestResult shows nothing beyond the request's status
    /// line when this is null.
    /// </summary>
    private ConnectionTestResult? _testResult;
    /// <summary>
    /// The login the script is written for, the script text, and an optional notice. A null Script
    /// makes the grant section show only Notice.
    /// </summary>
    private (string Login, string? Script, string? Notice) _grant;
    /// <summary>
    /// Decides whether the action forms, the search and save buttons, and enabled checkboxes
    /// appear. It stays false when no HttpContext is cascaded.
    /// </summary>
    private bool _mayChange;

    /// <summary>
    /// Route value from the page template. It is used to load all data and as the path segment in
    /// every ActionUrl.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Used for two things: setting the 404 status code and supplying the user for the permission
    /// check. Both steps are skipped when it is null.
    /// </summary>
    [CascadingParameter]
    private HttpContext? Http { get; set; }

    /// <summary>
    /// Shown in an alert paragraph when non-empty. It goes through AddContent, so it is rendered as
    /// encoded text rather than markup.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fejl")]
    public string? Fejl { get; set; }

    /// <summary>
    /// This flag and the next four show their confirmation text only when the query value is
    /// exactly 1; Notice ignores any other value.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tilfoejet")]
    public int? Tilfoejet { get; set; }

    [SupplyParameterFromQuery(Name = "gemt")]
    public int? Gemt { get; set; }

    [SupplyParameterFromQuery(Name = "pause")]
    public int? Pause { get; set; }

    [SupplyParameterFromQuery(Name = "genoptaget")]
    public int? Genoptaget { get; set; }

    [SupplyParameterFromQuery(Name = "databaser")]
    public int? Databaser { get; set; }

    /// <summary>
    /// Passed to InstanceSetup.MayChange together with the user to decide _mayChange.
    /// </summary>
    [Inject]
    private IOptions<WebOptions> Options { get; set; } = default!;

    [Inject]
    private Display Display { get; set; } = default!;

    [Inject]
    private InsightRepository Repository { get; set; } = default!;

    /// <summary>
    /// Loads all page state once before the first render. The instance lookup must come first
    /// because the 404 decision and the grant script both depend on the row.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _instance = await Repository.GetConfiguredInstanceAsync(Id);
        if (_instance == null)
        {
            // The early return leaves every other field at its default, which is what the
            // not-found branch of BuildRenderTree relies on.
            if (Http != null) Http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        _databases = await Repository.GetConfiguredDatabasesAsync(Id);
        _test = await Repository.GetLatestAgentRequestAsync(Id, "ConnectionTest");
        _discovery = await Repository.GetLatestAgentRequestAsync(Id, "DatabaseDiscovery");
        // When no test exists, _test?.Result passes null, so _testResult depends on the latest
        // test having a result.
        _testResult = AgentRequestJson.Deserialize<ConnectionTestResult>(_test?.Result);
        // The grant script gets the loaded instance row and a token that is never cancelled, so
        // the page always waits for it.
        _grant = await InstanceSetup.GrantScriptAsync(Repository, _instance, CancellationToken.None);
        // The && short-circuits, so MayChange is never called without an HttpContext and the page
        // then becomes read-only.
        _mayChange = Http != null && InstanceSetup.MayChange(Http.User, Options.Value);
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position so Blazor's diffing can match frames
    /// between renders. The main body uses 0–48 plus 275 and 298, and each helper keeps its own
    /// range: 49–274 for connection, 276–297 for grant, 299–388 for databases and rows. Keep new
    /// numbers inside the owning method's range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_instance == null)
        {
            // The not-found branch uses sequence numbers 0–3 and returns early; the normal page
            // starts at 6.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Ukendt server · OblaLin Pro")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n<h1>Serveren findes ikke</h1>\n<p><a href=\"/opsaetning/instanser\">Tilbage til servere og databaser</a></p>");
            return;
        }

        // Copies the field into a local so the title lambda and the helper calls work with a
        // non-nullable reference.
        var instance = _instance;

        builder.OpenComponent<PageTitle>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(8, instance.Name);
            title.AddContent(9, " · Servere og databaser · OblaLin Pro");
        }));
        builder.CloseComponent();

        // Mens en test eller søgning kører, opdateres siden af sig selv.
        if (_test is { IsFinished: false } || _discovery is { IsFinished: false })
        {
            builder.OpenComponent<HeadContent>(10);
            // The meta refresh reloads the whole page every 2 seconds. It stops once both requests
            // have finished, and a null request fails the pattern, so a missing test or search
            // never triggers reloads.
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(head => head.AddMarkupContent(12, "<meta http-equiv=\"refresh\" content=\"2\">")));
            builder.CloseComponent();
        }

        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "crumbs");
        builder.AddMarkupContent(15, "<a href=\"/opsaetning/instanser\">Servere og databaser</a> › ");
        // AddContent encodes the instance name, unlike the fixed AddMarkupContent fragments around
        // it.
        builder.AddContent(16, instance.Name);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "h1");
        builder.AddContent(19, instance.Name);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        builder.OpenElement(21, "p");
        builder.AddAttribute(22, "class", "lead");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "mono");
        builder.AddContent(25, instance.DataSource);
        builder.CloseElement();
        builder.AddMarkupContent(26, " ·\n");
        builder.AddContent(27, instance.FromConfigFile ? "fra konfigurationsfil" : "tilføjet i OblaLin Web");
        builder.AddMarkupContent(28, " ·\n");
        builder.AddMarkupContent(29, instance.Paused
            ? "<span class=\"badge sev-medium\">På pause</span>"
            : "<span class=\"badge sev-ok\">Overvåges</span>");
        // The findings link appears only for monitored instances. The name is escaped as one path
        // segment, so a name like SQL01\INST becomes SQL01%5CINST.
        if (!instance.Paused)
        {
            builder.AddMarkupContent(31, " · ");
            builder.OpenElement(32, "a");
            builder.AddAttribute(33, "href", "/instanser/" + Uri.EscapeDataString(instance.Name));
            builder.AddContent(34, "Se fund");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Notices appear in this fixed order, and several can show at once when more than one
        // query flag is 1.
        Notice(builder, 35, Tilfoejet, "Serveren er tilføjet. Agenten tester nu forbindelsen og søger efter databaser; resultatet vises herunder om et øjeblik.");
        Notice(builder, 36, Gemt, "Forbindelsen er gemt, og agenten tester den igen.");
        Notice(builder, 37, Pause, "Overvågningen er sat på pause. Agenten stopper inden for et minut; det indsamlede er bevaret.");
        Notice(builder, 38, Genoptaget, "Overvågningen er genoptaget.");
        Notice(builder, 39, Databaser, "Valget er gemt. Agenten bruger det fra næste runde (inden for et minut).");

        if (!string.IsNullOrEmpty(Fejl))
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "notice bad");
            builder.AddAttribute(42, "role", "alert");
            builder.AddContent(43, Fejl);
            builder.CloseElement();
        }

        // The { } pattern matches any non-null value, so even an empty CredentialError string
        // produces the alert box.
        if (instance.CredentialError is { } credentialError)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "alert");
            builder.AddMarkupContent(46, "<strong>Agenten kan ikke bruge den gemte adgangskode.</strong>");
            builder.OpenElement(47, "p");
            builder.AddContent(48, credentialError);
            builder.CloseElement();
            builder.CloseElement();
        }

        BuildConnectionSection(builder, instance);
        builder.AddMarkupContent(275, "\n\n");
        BuildGrantSection(builder);
        builder.AddMarkupContent(298, "\n\n");
        BuildDatabaseSection(builder, instance);
    }

    private void BuildConnectionSection(RenderTreeBuilder builder, ConfiguredInstanceRow instance)
    {
        builder.OpenElement(49, "section");
        builder.AddAttribute(50, "class", "panel");
        builder.AddAttribute(51, "id", "forbindelse");
        builder.AddMarkupContent(52, "<h2>Forbindelse</h2>\n");

        builder.OpenElement(53, "table");
        builder.AddAttribute(54, "class", "evidence");

        builder.OpenElement(55, "tr");
        builder.AddMarkupContent(56, "<th>Server</th>");
        builder.OpenElement(57, "td");
        builder.AddAttribute(58, "class", "mono");
        builder.AddContent(59, instance.Server);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n");

        builder.OpenElement(61, "tr");
        builder.AddMarkupContent(62, "<th>Port</th>");
        builder.OpenElement(63, "td");
        // A null port shows explanatory text instead of a number; InvariantCulture keeps the
        // digits independent of the server's culture.
        builder.AddContent(64, instance.Port?.ToString(CultureInfo.InvariantCulture) ?? "standard (eller via SQL Server Browser)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n");

        builder.OpenElement(66, "tr");
        builder.AddMarkupContent(67, "<th>Godkendelse</th>");
        builder.OpenElement(68, "td");
        builder.AddContent(69, InstanceSetup.AuthenticationText(instance));
        // The password suffix is added only when Authentication is exactly "SqlLogin"; every other
        // value gets an empty string.
        builder.AddContent(70, instance.Authentication != "SqlLogin"
            ? string.Empty
            : instance.HasPassword ? " · adgangskode gemt krypteret" : " · ingen adgangskode");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n");

        builder.OpenElement(72, "tr");
        builder.AddMarkupContent(73, "<th>Kryptering</th>");
        builder.OpenElement(74, "td");
        // Any Encryption value other than "Optional" is shown as required, including values the
        // edit form does not offer.
        builder.AddContent(75, instance.Encryption == "Optional" ? "Valgfri" : "Påkrævet");
        builder.AddContent(76, instance.TrustServerCertificate ? " · stoler på servercertifikatet" : string.Empty);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");

        builder.OpenElement(78, "tr");
        builder.AddMarkupContent(79, "<th>Oprettet</th>");
        builder.OpenElement(80, "td");
        builder.AddContent(81, Display.Time(instance.CreatedAt));
        // By adds the creator only when one is recorded, so a null CreatedBy leaves just the time.
        builder.AddContent(82, By(instance.CreatedBy));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n");

        builder.OpenElement(84, "tr");
        builder.AddMarkupContent(85, "<th>Senest ændret</th>");
        builder.OpenElement(86, "td");
        builder.AddContent(87, Display.Time(instance.UpdatedAt));
        builder.AddContent(88, By(instance.UpdatedBy));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Instances from the config file get this explanation, and BuildConnectionActions leaves
        // out both the remove button and the edit form for them.
        if (instance.FromConfigFile)
        {
            builder.AddMarkupContent(89, "<p class=\"muted\">Forbindelsen står i agentens konfigurationsfil (<code>OblaLin:Instances</code>) og ændres eller fjernes dér. Her kan den sættes på pause, og databaserne vælges.</p>");
        }

        if (_mayChange)
        {
            // Users without change rights see the connection table and test result but no forms.
            BuildConnectionActions(builder, instance);
        }

        // The test result heading and body are shown whether or not the user may change anything.
        builder.AddMarkupContent(199, "<h3>Seneste forbindelsestest</h3>");
        BuildTestResult(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Emits the test, pause and (for web-added instances) remove forms in one row, then the
    /// collapsible edit form for web-added instances only. Each form carries its own antiforgery
    /// token because each posts on its own.
    /// </summary>
    private void BuildConnectionActions(RenderTreeBuilder builder, ConfiguredInstanceRow instance)
    {
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "report-links");

        builder.OpenElement(92, "form");
        builder.AddAttribute(93, "method", "post");
        builder.AddAttribute(94, "action", ActionUrl("test"));
        builder.OpenComponent<AntiforgeryToken>(95);
        builder.CloseComponent();
        builder.AddMarkupContent(96, "<button type=\"submit\" class=\"button\">Test forbindelsen</button>");
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n");

        builder.OpenElement(98, "form");
        builder.AddAttribute(99, "method", "post");
        builder.AddAttribute(100, "action", ActionUrl("pause"));
        builder.OpenComponent<AntiforgeryToken>(101);
        builder.CloseComponent();
        builder.AddMarkupContent(102, "\n");
        builder.OpenElement(103, "input");
        builder.AddAttribute(104, "type", "hidden");
        builder.AddAttribute(105, "name", "paused");
        // The hidden field carries the state to switch to: a paused instance posts "false"
        // (resume), and a monitored one posts "true" (pause). The button text below follows the
        // same inversion.
        builder.AddAttribute(106, "value", instance.Paused ? "false" : "true");
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n");
        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "type", "submit");
        builder.AddAttribute(110, "class", "button secondary");
        builder.AddContent(111, instance.Paused ? "Genoptag overvågningen" : "Sæt på pause");
        builder.CloseElement();
        builder.CloseElement();

        // Only instances added in the web app can be removed here; config-file entries have to be
        // changed in the file itself.
        if (!instance.FromConfigFile)
        {
            builder.OpenElement(112, "form");
            builder.AddAttribute(113, "method", "post");
            builder.AddAttribute(114, "action", ActionUrl("fjern"));
            builder.OpenComponent<AntiforgeryToken>(115);
            builder.CloseComponent();
            builder.AddMarkupContent(116, "\n<button type=\"submit\" class=\"button danger\">Fjern serveren</button>");
            builder.CloseElement();
        }

        builder.CloseElement();

        // Config-file instances stop after the button row, so they never get the edit form.
        if (instance.FromConfigFile)
        {
            return;
        }

        builder.OpenElement(118, "details");
        builder.AddMarkupContent(119, "<summary>Ret forbindelsen</summary>\n");
        builder.OpenElement(120, "form");
        builder.AddAttribute(121, "method", "post");
        builder.AddAttribute(122, "action", ActionUrl("forbindelse"));
        builder.AddAttribute(123, "class", "support-form");
        builder.OpenComponent<AntiforgeryToken>(124);
        builder.CloseComponent();
        builder.AddMarkupContent(125, "\n");

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "support-contact");
        builder.OpenElement(128, "label");
        builder.AddContent(129, "Server ");
        builder.OpenElement(130, "input");
        builder.AddAttribute(131, "name", "server");
        builder.AddAttribute(132, "required");
        // The bare "required" attribute has no value, so it renders as a boolean attribute. The
        // server field's maximum length comes from ServerAddress rather than a literal.
        builder.AddAttribute(133, "maxlength", ServerAddress.MaxServerLength);
        builder.AddAttribute(134, "value", instance.Server);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n");
        builder.OpenElement(136, "label");
        builder.AddContent(137, "Port (valgfri) ");
        builder.OpenElement(138, "input");
        builder.AddAttribute(139, "name", "port");
        builder.AddAttribute(140, "inputmode", "numeric");
        builder.AddAttribute(141, "pattern", "[0-9]*");
        builder.AddAttribute(142, "maxlength", "5");
        // Casting to object? picks the object overload; when Port is null Blazor omits the value
        // attribute, so the field starts empty.
        builder.AddAttribute(143, "value", (object?)instance.Port);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n");

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "support-contact");
        builder.OpenElement(147, "label");
        builder.AddMarkupContent(148, "Godkendelse\n");
        builder.OpenElement(149, "select");
        builder.AddAttribute(150, "name", "authentication");
        builder.OpenElement(151, "option");
        builder.AddAttribute(152, "value", "Windows");
        // Blazor renders "selected" only when the bool is true. If Authentication matches neither
        // value, no option is selected and the browser falls back to the first one, Windows.
        builder.AddAttribute(153, "selected", instance.Authentication == "Windows");
        builder.AddContent(154, "Windows (agentens tjenestekonto)");
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n");
        builder.OpenElement(156, "option");
        builder.AddAttribute(157, "value", "SqlLogin");
        builder.AddAttribute(158, "selected", instance.Authentication == "SqlLogin");
        builder.AddContent(159, "SQL-login");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n");
        builder.OpenElement(161, "label");
        builder.AddContent(162, "SQL-login ");
        builder.OpenElement(163, "input");
        builder.AddAttribute(164, "name", "userName");
        builder.AddAttribute(165, "maxlength", "128");
        builder.AddAttribute(166, "value", instance.UserName);
        builder.AddAttribute(167, "autocomplete", "off");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(168, "\n");
        // Written as fixed markup because it has no current value. An empty password field means
        // the stored password is kept.
        builder.AddMarkupContent(169, "<label>Ny adgangskode (tom: behold den gemte) <input name=\"password\" type=\"password\" maxlength=\"256\" autocomplete=\"new-password\"></label>");
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n");

        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "support-contact");
        builder.OpenElement(173, "label");
        builder.AddMarkupContent(174, "Kryptering\n");
        builder.OpenElement(175, "select");
        builder.AddAttribute(176, "name", "encryption");
        builder.OpenElement(177, "option");
        builder.AddAttribute(178, "value", "Mandatory");
        builder.AddAttribute(179, "selected", instance.Encryption == "Mandatory");
        builder.AddContent(180, "Påkrævet");
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n");
        builder.OpenElement(182, "option");
        builder.AddAttribute(183, "value", "Optional");
        builder.AddAttribute(184, "selected", instance.Encryption == "Optional");
        builder.AddContent(185, "Valgfri (kun til gamle instanser)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(186, "\n");
        builder.OpenElement(187, "label");
        builder.AddAttribute(188, "class", "check");
        builder.OpenElement(189, "span");
        builder.OpenElement(190, "input");
        builder.AddAttribute(191, "type", "checkbox");
        builder.AddAttribute(192, "name", "trustServerCertificate");
        // A checkbox posts its "true" value only when ticked; an unticked box sends no field at
        // all.
        builder.AddAttribute(193, "value", "true");
        // Reflects the stored flag so an unchanged save keeps it as it was.
        builder.AddAttribute(194, "checked", instance.TrustServerCertificate);
        builder.CloseElement();
        builder.AddContent(195, " Stol på servercertifikatet");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(196, "\n");

        builder.AddMarkupContent(197, "<p class=\"muted\">Ændres server, port eller login, skal adgangskoden indtastes igen: den er krypteret til netop den server og det login.</p>\n");
        builder.AddMarkupContent(198, "<button type=\"submit\" class=\"button\">Gem og test</button>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Works through a chain of early exits. With no test request it shows only "not tested".
    /// Otherwise it shows the status line, then any request error. A failed connection shows its
    /// alert and stops. Without a parsed result it stops after the status. Otherwise it shows the
    /// server details, notes and, when checked, the permissions.
    /// </summary>
    private void BuildTestResult(RenderTreeBuilder builder)
    {
        if (_test == null)
        {
            builder.AddMarkupContent(200, "<p class=\"muted\">Der er ikke testet endnu.</p>");
            return;
        }

        builder.OpenElement(201, "p");
        builder.AddAttribute(202, "class", "muted");
        builder.AddContent(203, InstanceSetup.StatusText(_test, DateTime.UtcNow));
        builder.AddContent(204, " · bestilt ");
        builder.AddContent(205, Display.Time(_test.RequestedAt));
        builder.AddContent(206, By(_test.RequestedBy));
        // The completion part appears only once CompletedAt has a value, so a pending test shows
        // only when and by whom it was requested.
        builder.AddContent(207, _test.CompletedAt is DateTime completed
            ? " · udført " + Display.Time(completed) + " af agenten"
            : string.Empty);
        builder.CloseElement();

        // The request error is independent of the parsed result, so this alert and a result-based
        // alert or table can both appear.
        if (_test.Error is { } error)
        {
            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "alert");
            builder.AddMarkupContent(210, "<strong>Testen kunne ikke udføres.</strong>");
            builder.OpenElement(211, "p");
            builder.AddContent(212, error);
            builder.CloseElement();
            builder.CloseElement();
        }

        // A result with Connected false shows the agent's error in a pre element, which keeps its
        // line breaks, plus any hint. It then returns, so no details or permission table follow.
        if (_testResult is { Connected: false } failed)
        {
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "alert");
            builder.AddMarkupContent(215, "<strong>Agenten kunne ikke forbinde.</strong>\n");
            builder.OpenElement(216, "pre");
            builder.AddContent(217, failed.Error);
            builder.CloseElement();
            if (failed.Hint is { } hint)
            {
                builder.OpenElement(218, "p");
                builder.AddContent(219, hint);
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        // Reached when the test has no result yet, or the result could not be turned into an
        // object; only the status line above remains.
        if (_testResult is not { } result)
        {
            return;
        }

        builder.OpenElement(220, "table");
        builder.AddAttribute(221, "class", "evidence");

        builder.OpenElement(222, "tr");
        builder.AddMarkupContent(223, "<th>Version</th>");
        builder.OpenElement(224, "td");
        builder.AddContent(225, result.Release);
        builder.AddContent(226, " (");
        builder.AddContent(227, result.ProductVersion);
        builder.AddContent(228, ") · ");
        builder.AddContent(229, result.Edition);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(230, "\n");

        builder.OpenElement(231, "tr");
        builder.AddMarkupContent(232, "<th>Servernavn</th>");
        builder.OpenElement(233, "td");
        builder.AddContent(234, result.ServerName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(235, "\n");

        builder.OpenElement(236, "tr");
        builder.AddMarkupContent(237, "<th>Forbundet med</th>");
        builder.OpenElement(238, "td");
        builder.AddContent(239, result.Provider);
        // The suffix shows when the agent fell back to the older driver.
        builder.AddContent(240, result.UsedLegacyFallback ? " (ældre ODBC-driver)" : string.Empty);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(241, "\n");

        builder.OpenElement(242, "tr");
        builder.AddMarkupContent(243, "<th>Agentens login</th>");
        builder.OpenElement(244, "td");
        builder.AddAttribute(245, "class", "mono");
        builder.AddContent(246, result.Login);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Each note from the agent becomes its own warning paragraph, placed before the permission
        // check.
        foreach (var note in result.Notes)
        {
            builder.OpenElement(247, "p");
            builder.AddAttribute(248, "class", "alert warn");
            builder.AddContent(249, note);
            builder.CloseElement();
        }

        // Without a permission check the summary and permission table are left out entirely.
        if (!result.PermissionsChecked)
        {
            return;
        }

        // MissingRequired is counted once. With 1 missing the text reads "1 rettighed", and with 3
        // it reads "3 rettigheder".
        var missing = result.MissingRequired.Count();
        if (missing == 0)
        {
            builder.AddMarkupContent(250, "<p class=\"notice ok\">Agenten har alle de rettigheder, den skal bruge.</p>");
        }
        else
        {
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "alert");
            builder.OpenElement(253, "strong");
            builder.AddContent(254, $"Agenten mangler {missing} {(missing == 1 ? "rettighed" : "rettigheder")}.");
            builder.CloseElement();
            builder.AddContent(259, " Kør GRANT-scriptet nedenfor som sysadmin på instansen, og test igen.");
            builder.CloseElement();
        }

        builder.OpenElement(260, "table");
        builder.AddMarkupContent(261, "<thead><tr><th>Rettighed</th><th>Status</th><th>Bruges til</th></tr></thead>\n");
        builder.OpenElement(262, "tbody");
        // OrderBy puts Granted false before true, then Required true first within each group. The
        // order is therefore missing required, missing optional, granted required, granted
        // optional, so the problems lead the table.
        foreach (var permission in result.Permissions.OrderBy(p => p.Granted).ThenByDescending(p => p.Required))
        {
            builder.OpenElement(263, "tr");
            builder.OpenElement(264, "td");
            builder.AddAttribute(265, "class", "mono");
            builder.AddContent(266, permission.Name);
            builder.CloseElement();
            builder.AddMarkupContent(267, "\n");
            builder.OpenElement(268, "td");
            // Three badges: granted, missing and required (critical), or missing but optional
            // (info). Required only matters when the permission is not granted.
            builder.AddMarkupContent(269, permission.Granted
                ? "<span class=\"badge sev-ok\">Har</span>"
                : permission.Required
                    ? "<span class=\"badge sev-critical\">Mangler</span>"
                    : "<span class=\"badge sev-info\">Valgfri, mangler</span>");
            builder.CloseElement();
            builder.AddMarkupContent(272, "\n");
            builder.OpenElement(273, "td");
            builder.AddContent(274, permission.Purpose);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Always shows the explanatory text, then either the login, optional notice and script with a
    /// copy button, or only the notice when no script was produced.
    /// </summary>
    private void BuildGrantSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(276, "section");
        builder.AddAttribute(277, "class", "panel");
        builder.AddAttribute(278, "id", "grant");
        builder.AddMarkupContent(279, "<h2>Rettigheder til agentens login</h2>\n");
        builder.AddMarkupContent(280, "<p>Agenten skal aldrig være sysadmin. Scriptet giver præcis de læserettigheder, overvågningen bruger (DMV'er, metadata, backup- og jobhistorik i msdb), og ingen adgang til data. Det er det samme som <code>db/permissions/grant-least-privilege.sql</code>, udfyldt med agentens login. OblaLin kører det ikke selv: en sysadmin kører det på instansen, og scriptet kan køres igen uden skade.</p>");

        if (_grant.Script is { } script)
        {
            builder.OpenElement(281, "p");
            builder.AddContent(282, "Login: ");
            builder.OpenElement(283, "span");
            builder.AddAttribute(284, "class", "mono");
            builder.AddContent(285, _grant.Login);
            builder.CloseElement();
            builder.CloseElement();

            if (_grant.Notice is { } notice)
            {
                builder.OpenElement(286, "p");
                builder.AddAttribute(287, "class", "muted");
                builder.AddContent(288, notice);
                builder.CloseElement();
            }

            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "script");
            // The button's data-copy value matches the pre element's id "grant-script"; keep the
            // two in step if either is renamed.
            builder.AddMarkupContent(291, "<button type=\"button\" class=\"copy\" data-copy=\"grant-script\">Kopiér</button>\n");
            builder.OpenElement(292, "pre");
            builder.AddAttribute(293, "id", "grant-script");
            // AddContent encodes the script, so quotes and brackets in the SQL display exactly as
            // written inside the pre.
            builder.AddContent(294, script);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(295, "p");
            builder.AddAttribute(296, "class", "muted");
            builder.AddContent(297, _grant.Notice);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows when discovery last ran or failed, a search button for users with change rights, and,
    /// only when at least one database row exists, the selection form with the auto-monitor option
    /// and one row per database.
    /// </summary>
    private void BuildDatabaseSection(RenderTreeBuilder builder, ConfiguredInstanceRow instance)
    {
        builder.OpenElement(299, "section");
        builder.AddAttribute(300, "class", "panel");
        builder.AddAttribute(301, "id", "databaser");
        builder.AddMarkupContent(302, "<h2>Databaser</h2>\n");
        builder.AddMarkupContent(303, "<p>Agenten søger efter alle de databaser, den kan se, når serveren tilføjes og derefter hver time. Vælg, hvilke der skal overvåges. Instansdækkende målinger (ventetyper, CPU, blokeringer, job, fejllog …) gælder altid hele instansen; valget styrer de databasespecifikke tjek: indstillinger, backup, indexes, Query Store og community-regler. Systemdatabaserne overvåges altid.</p>\n");

        builder.OpenElement(304, "p");
        builder.AddAttribute(305, "class", "muted");
        if (instance.LastDiscoveryAt is DateTime searched)
        {
            builder.AddContent(306, "Senest søgt ");
            builder.AddContent(307, Display.Time(searched));
            builder.AddContent(308, ".");
        }
        else
        {
            builder.AddContent(309, "Der er ikke søgt endnu.");
        }
        // The running search's status text is appended to the same paragraph directly after the
        // last-search sentence.
        if (_discovery is { IsFinished: false } running)
        {
            builder.AddContent(310, InstanceSetup.StatusText(running, DateTime.UtcNow));
        }
        builder.CloseElement();

        // The last discovery error is shown whether or not a new search is running.
        if (instance.LastDiscoveryError is { } discoveryError)
        {
            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "alert warn");
            builder.AddMarkupContent(313, "<strong>Seneste søgning fejlede.</strong>");
            builder.OpenElement(314, "p");
            builder.AddContent(315, discoveryError);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_mayChange)
        {
            builder.OpenElement(316, "form");
            builder.AddAttribute(317, "method", "post");
            builder.AddAttribute(318, "action", ActionUrl("soeg"));
            builder.OpenComponent<AntiforgeryToken>(319);
            builder.CloseComponent();
            builder.AddMarkupContent(320, "<button type=\"submit\" class=\"button secondary\">Søg efter databaser nu</button>");
            builder.CloseElement();
        }

        // With no database rows there is no selection form at all, not even the "monitor new
        // databases" option.
        if (_databases.Count > 0)
        {
            builder.OpenElement(321, "form");
            builder.AddAttribute(322, "method", "post");
            builder.AddAttribute(323, "action", ActionUrl("databaser"));
            builder.OpenComponent<AntiforgeryToken>(324);
            builder.CloseComponent();
            builder.AddMarkupContent(325, "\n");

            builder.OpenElement(326, "p");
            builder.OpenElement(327, "label");
            builder.AddAttribute(328, "class", "check");
            builder.OpenElement(329, "input");
            builder.AddAttribute(330, "type", "checkbox");
            builder.AddAttribute(331, "name", "monitorNew");
            builder.AddAttribute(332, "value", "true");
            builder.AddAttribute(333, "checked", instance.MonitorNewDatabases);
            // Without change rights the box is disabled; browsers do not submit disabled controls,
            // and the save button is missing anyway.
            builder.AddAttribute(334, "disabled", !_mayChange);
            builder.CloseElement();
            builder.AddContent(335, " Overvåg automatisk nye databaser");
            builder.CloseElement();
            builder.AddMarkupContent(336, "\n<span class=\"muted\">· ellers vises nye databaser her, og overvåges først, når de vælges.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(338, "\n");

            builder.OpenElement(339, "table");
            builder.AddMarkupContent(340, "<thead><tr><th>Overvåg</th><th>Database</th><th>Tilstand</th><th class=\"num\">Størrelse</th><th>Recovery model</th><th class=\"num\">Compat. level</th><th>Dynamics AX</th><th>AX-fund til OblaLin Hub</th></tr></thead>\n");
            builder.OpenElement(341, "tbody");
            foreach (var database in _databases)
            {
                BuildDatabaseRow(builder, database);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(386, "\n");
            builder.AddMarkupContent(387, "<p class=\"muted\">AX-fund sendes som standard ikke til OblaLin Hub. Slås det til for en database, sendes AX-fundene derfra, når deling med hubben er slået til (se <a href=\"/system\">System</a>).</p>");
            // Users without change rights get the same table but no way to submit it.
            if (_mayChange)
            {
                builder.AddMarkupContent(388, "<button type=\"submit\" class=\"button\">Gem valg</button>");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one table row. System databases show "altid" instead of a checkbox, gone databases
    /// get an empty cell and a muted row, and all others get a monitor checkbox. The AX checkbox
    /// appears only for live Dynamics AX databases.
    /// </summary>
    private void BuildDatabaseRow(RenderTreeBuilder builder, ConfiguredDatabaseRow database)
    {
        builder.OpenElement(342, "tr");
        // Rows that are still present get an empty class attribute rather than none.
        builder.AddAttribute(343, "class", database.Gone ? "muted" : string.Empty);

        builder.OpenElement(344, "td");
        if (database.IsSystem)
        {
            builder.AddMarkupContent(345, "<span class=\"muted\">altid</span>");
        }
        else if (!database.Gone)
        {
            builder.OpenElement(346, "input");
            builder.AddAttribute(347, "type", "checkbox");
            // All monitor checkboxes share one name, so the form posts one "monitor" value per
            // ticked database, namely its name. System and gone databases never contribute a
            // value.
            builder.AddAttribute(348, "name", "monitor");
            builder.AddAttribute(349, "value", database.DatabaseName);
            builder.AddAttribute(350, "checked", database.Monitored);
            builder.AddAttribute(351, "disabled", !_mayChange);
            builder.AddAttribute(352, "aria-label", "Overvåg " + database.DatabaseName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(353, "\n");

        builder.OpenElement(354, "td");
        builder.AddAttribute(355, "class", "mono");
        builder.AddContent(356, database.DatabaseName);
        builder.AddContent(357, database.IsSnapshot ? " (snapshot)" : string.Empty);
        builder.CloseElement();
        builder.AddMarkupContent(358, "\n");

        builder.OpenElement(359, "td");
        // For a gone database, "findes ikke længere" replaces the state, but the read-only suffix
        // is still added when IsReadOnly is set.
        builder.AddContent(360, database.Gone ? "findes ikke længere" : StateText(database.State));
        builder.AddContent(361, database.IsReadOnly ? ", skrivebeskyttet" : string.Empty);
        // The access hint is shown only for present, non-system databases the agent cannot open.
        if (!database.Gone && !database.HasAccess && !database.IsSystem)
        {
            builder.AddMarkupContent(362, "<div class=\"muted\">Agenten kan ikke åbne databasen; kør GRANT-scriptet.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(363, "\n");

        builder.OpenElement(364, "td");
        builder.AddAttribute(365, "class", "num");
        // A null size shows a dash; otherwise Size picks MB or GB.
        builder.AddContent(366, database.SizeMb is long megabytes ? Size(megabytes) : "–");
        builder.CloseElement();
        builder.AddMarkupContent(367, "\n");

        builder.OpenElement(368, "td");
        builder.AddContent(369, database.RecoveryModel ?? "–");
        builder.CloseElement();
        builder.AddMarkupContent(370, "\n");

        builder.OpenElement(371, "td");
        builder.AddAttribute(372, "class", "num");
        builder.AddContent(373, database.CompatibilityLevel?.ToString(CultureInfo.InvariantCulture) ?? "–");
        builder.CloseElement();
        builder.AddMarkupContent(374, "\n");

        builder.OpenElement(375, "td");
        // The version text follows "AX " only for Dynamics AX databases; other rows leave the cell
        // empty.
        builder.AddContent(376, database.IsDynamicsAx ? "Ja, AX " + database.DynamicsAxVersion : string.Empty);
        builder.CloseElement();
        builder.AddMarkupContent(377, "\n");

        builder.OpenElement(378, "td");
        if (database.IsDynamicsAx && !database.Gone)
        {
            builder.OpenElement(379, "input");
            builder.AddAttribute(380, "type", "checkbox");
            // Works like the monitor boxes: one "ax" value per ticked database name.
            builder.AddAttribute(381, "name", "ax");
            builder.AddAttribute(382, "value", database.DatabaseName);
            builder.AddAttribute(383, "checked", database.SendDynamicsAxToHub);
            builder.AddAttribute(384, "disabled", !_mayChange);
            builder.AddAttribute(385, "aria-label", "Send AX-fund fra " + database.DatabaseName + " til OblaLin Hub");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the post target from the route Id, for example Id 7 and "test" give
    /// /opsaetning/instanser/7/test. The actions used are test, pause, fjern, forbindelse, soeg and
    /// databaser.
    /// </summary>
    private string ActionUrl(string action) => "/opsaetning/instanser/" + Id.ToString() + "/" + action;

    /// <summary>
    /// "admin" becomes " af admin"; a null name becomes an empty string, so callers can append the
    /// result directly.
    /// </summary>
    private static string By(string? who) => who != null ? " af " + who : string.Empty;

    /// <summary>
    /// Shows the text only when the flag is exactly 1; null, 0 or any other number shows nothing.
    /// The text is inserted as markup, so callers pass fixed strings.
    /// </summary>
    private static void Notice(RenderTreeBuilder builder, int sequence, int? flag, string text)
    {
        if (flag == 1)
        {
            builder.AddMarkupContent(sequence, "<p class=\"notice ok\" role=\"status\">" + text + "</p>");
        }
    }

    /// <summary>
    /// Maps SQL Server's database state names to Danish labels. Unknown states are shown unchanged,
    /// and a null state becomes a dash.
    /// </summary>
    private static string StateText(string state) => state switch
    {
        "ONLINE" => "Online",
        "OFFLINE" => "Offline",
        "RESTORING" => "Gendannes",
        "RECOVERING" => "Gendannes efter genstart",
        "RECOVERY_PENDING" => "Afventer gendannelse",
        "SUSPECT" => "Mistænkt (beskadiget)",
        "EMERGENCY" => "Nødtilstand",
        _ => state ?? "–"
    };

    /// <summary>
    /// Values below 1024 stay in whole MB, for example 1023 gives 1023 MB. From 1024 up the value
    /// is divided by 1024.0 to keep the fraction and shown with one decimal, so 1536 gives 1.5 GB
    /// as formatted by Display.Number.
    /// </summary>
    private static string Size(long megabytes) =>
        megabytes < 1024 ? Display.Number(megabytes) + " MB" : Display.Number(megabytes / 1024.0, 1) + " GB";
}
