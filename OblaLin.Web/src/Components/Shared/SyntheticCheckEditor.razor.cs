/*
 * Renders one HTML form for creating or editing a synthetic check. It has shared name, kind,
 * interval, timeout, server and service fields, plus three fieldsets holding the TCP/DNS/logon,
 * HTTP(S) and SQL settings side by side. Check decides the mode: null means creation with an
 * editable kind select; otherwise the stored row and its Settings fill every input. Nothing is
 * bound back into the component. The browser posts the named fields, with an antiforgery token, to
 * Action, so the receiving endpoint depends on these field names. The password is never written
 * back, and the interval is posted under one of two field names depending on the stored value.
 */
using OblaLin.Core.SyntheticChecks;
using OblaLin.Core.Configuration;
using OblaLin.Core.Servers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace OblaLin.Web.Components.Shared;

// Delformularen til en syntetisk overvågning: felterne for TCP-, HTTP(S)-,
// DNS- og SQL-kontrollen, så oprettelse og redigering deler markup.
public class CheckForm : Microsoft.AspNetCore.Components.ComponentBase
{
    // Den redigerede række, eller null ved oprettelse.
    [Parameter] public OblaLin.Repository.SyntheticCheckRow? Check { get; set; }

    /// <summary>
    /// Falls back to a fresh SyntheticCheckSettings when creating, or when a row has no settings,
    /// so every field below can read Settings members without null checks; a new form shows
    /// whatever that type's own defaults are.
    /// </summary>
    private SyntheticCheckSettings Settings => Check?.Settings ?? new SyntheticCheckSettings();

    /// <summary>
    /// Target of the native post; whatever handles this address must read the field names used
    /// below, because no values flow back through component parameters.
    /// </summary>
    [Parameter, EditorRequired] public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so with no servers passed the select still renders with only its
    /// Ingen option.
    /// </summary>
    [Parameter] public IReadOnlyList<OblaLin.Repository.WindowsServerRow> Servers { get; set; } = Array.Empty<OblaLin.Repository.WindowsServerRow>();
    [Parameter] public string SubmitText { get; set; } = "Gem";

    /// <summary>
    /// Each sequence number is a fixed constant tied to its place in the markup, so the renderer
    /// can diff branches such as the create/edit split and the two interval inputs; new fields need
    /// their own unused numbers rather than shifted or reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    {
        __builder.OpenElement(0, "form");
        __builder.AddAttribute(1, "method", "post");
        // Posted as an ordinary form submission, so the page navigates to Action instead of
        // handling the submit in the component.
        __builder.AddAttribute(2, "action", Action);
        __builder.AddAttribute(3, "class", "support-form");
        // Emits the hidden antiforgery field that ASP.NET Core checks on posted forms; removing it
        // makes posts fail wherever antiforgery validation is enabled.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.AntiforgeryToken>(4);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n    ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "support-contact");
        __builder.OpenElement(8, "label");
        __builder.AddContent(9, "Navn ");
        __builder.OpenElement(10, "input");
        __builder.AddAttribute(11, "name", "name");
        __builder.AddAttribute(12, "required");
        // The name length cap comes from ServerAddress.MaxNameLength rather than a literal, so
        // changing that constant changes this browser limit too.
        __builder.AddAttribute(13, "maxlength", ServerAddress.MaxNameLength);
        // On creation Check?.Name is null and Blazor leaves a null attribute out, so the field
        // starts empty and shows the placeholder.
        __builder.AddAttribute(14, "value", Check?.Name);
        __builder.AddAttribute(15, "placeholder", "AOS01 AX-logon");
        __builder.CloseElement();
        __builder.CloseElement();
        // Kind can only be picked while creating; an existing check keeps its kind and only shows
        // it.
        if (Check is null)
        {
            __builder.OpenElement(16, "label");
            __builder.AddMarkupContent(17, "Type\n                ");
            __builder.OpenElement(18, "select");
            __builder.AddAttribute(19, "name", "kind");
            foreach (var kind in SyntheticCheckKind.All)
            {
                __builder.OpenElement(20, "option");
                __builder.AddAttribute(21, "value", kind);
                // Preselects Tcp among the kinds from SyntheticCheckKind.All; a true bool renders
                // a bare selected attribute and false omits it, so exactly one option is marked
                // when Tcp is in the list.
                __builder.AddAttribute(22, "selected", kind == "Tcp");
                // The option value stays the raw kind string that gets posted, while Display
                // supplies only the visible label.
                __builder.AddContent(23, 
                    SyntheticCheckKind.Display(kind));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
    // Browsers do not submit disabled inputs, so this hidden field carries the stored kind in the
    // post while the disabled box below only displays its label.
    __builder.OpenElement(24, "input");
    __builder.AddAttribute(25, "type", "hidden");
    __builder.AddAttribute(26, "name", "kind");
    __builder.AddAttribute(27, "value", Check.Kind);
    __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n            ");
            __builder.OpenElement(29, "label");
            __builder.AddContent(30, "Type ");
    __builder.OpenElement(31, "input");
    __builder.AddAttribute(32, "value", 
                    SyntheticCheckKind.Display(Check.Kind));
    // Disabled and without a name, so this box never reaches the form data; removing the hidden
    // field above would leave the post without a kind.
    __builder.AddAttribute(33, "disabled");
    __builder.CloseElement();
            __builder.CloseElement();
        }
    {
        var interval = Check?.IntervalSeconds;
        // A stored interval that is not whole minutes is edited in seconds so it is not rounded:
        // 90 seconds gives 90 % 60 = 30 and takes this branch, while 300 seconds, or a new check
        // with a null interval, goes to the minutes branch.
        if (interval is int seconds && seconds % 60 != 0)
        {
            __builder.OpenElement(34, "label");
        __builder.AddContent(35, "Interval (sekunder) ");
    __builder.OpenElement(36, "input");
    // Posted as intervalSeconds, whereas the other branch posts intervalMinutes, so each
    // submission carries exactly one of the two names and the receiver must accept both.
    __builder.AddAttribute(37, "name", "intervalSeconds");
    __builder.AddAttribute(38, "inputmode", "numeric");
    // Browser-side only: the pattern allows digits and also matches an empty value. With maxlength
    // 5 the largest typed value is 99999 seconds.
    __builder.AddAttribute(39, "pattern", "[0-9]*");
    __builder.AddAttribute(40, "maxlength", "5");
    // Shows the raw stored seconds, e.g. 90, exactly as they will be posted back if left
    // untouched.
    __builder.AddAttribute(41, "value", seconds);
    __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(42, "label");
            __builder.AddContent(43, "Interval (minutter) ");
    __builder.OpenElement(44, "input");
    __builder.AddAttribute(45, "name", "intervalMinutes");
    __builder.AddAttribute(46, "inputmode", "numeric");
    __builder.AddAttribute(47, "pattern", "[0-9]*");
    // Four digits cap the typed value at 9999 minutes.
    __builder.AddAttribute(48, "maxlength", "4");
    // Integer division turns seconds into minutes: a stored 300 shows 5. For stored values only
    // multiples of 60 reach this branch, so they divide exactly; a new check shows
    // DefaultIntervalSeconds divided the same way.
    __builder.AddAttribute(49, "value", ((Check?.IntervalSeconds) ?? SyntheticCheckLimits.DefaultIntervalSeconds) / 60);
    __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(50, "label");
        __builder.AddContent(51, "Timeout (sekunder, tom: standard) ");
    __builder.OpenElement(52, "input");
    __builder.AddAttribute(53, "name", "timeoutSeconds");
    __builder.AddAttribute(54, "inputmode", "numeric");
    __builder.AddAttribute(55, "pattern", "[0-9]*");
    __builder.AddAttribute(56, "maxlength", "3");
    // Null when creating or when no timeout is stored, leaving the box blank, which the label
    // explains as the default timeout.
    __builder.AddAttribute(57, "value", 
            Check?.TimeoutSeconds);
    __builder.CloseElement();
        __builder.CloseElement();
    }
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\n    ");
        __builder.OpenElement(59, "div");
        __builder.AddAttribute(60, "class", "support-contact");
        __builder.OpenElement(61, "label");
    __builder.AddMarkupContent(62, "Windows-server (valgfri)\n            ");
    __builder.OpenElement(63, "select");
    __builder.AddAttribute(64, "name", "serverId");
        __builder.OpenElement(65, "option");
        // An attribute added without a value renders with no value, which the browser reads as
        // empty, so choosing Ingen posts an empty serverId.
        __builder.AddAttribute(66, "value");
        __builder.AddContent(67, "Ingen");
        __builder.CloseElement();
        foreach (var server in Servers)
        {
            __builder.OpenElement(68, "option");
            __builder.AddAttribute(69, "value", server.ServerId);
            // Marks the server the edited check is linked to; when no option is marked, the
            // browser shows the first option, Ingen.
            __builder.AddAttribute(70, "selected", Check?.ServerId == server.ServerId);
            __builder.AddContent(71, server.Name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(72, "\n        ");
        __builder.OpenElement(73, "label");
        __builder.AddContent(74, "Tjeneste bag tjekket (valgfri) ");
    __builder.OpenElement(75, "input");
    __builder.AddAttribute(76, "name", "serviceName");
    __builder.AddAttribute(77, "maxlength", "256");
    // Comes from Settings even though it sits among the shared fields, so it is kept per check
    // like the other settings.
    __builder.AddAttribute(78, "value", Settings.ServiceName);
    __builder.AddAttribute(79, "placeholder", "AOS60$01");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(80, "\n        ");
        __builder.OpenElement(81, "label");
        __builder.AddContent(82, "Langsomt svar over (ms, valgfri) ");
    __builder.OpenElement(83, "input");
    __builder.AddAttribute(84, "name", "warnMilliseconds");
    __builder.AddAttribute(85, "inputmode", "numeric");
    __builder.AddAttribute(86, "pattern", "[0-9]*");
    __builder.AddAttribute(87, "maxlength", "6");
    __builder.AddAttribute(88, "value", 
            Settings.WarnMilliseconds);
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\n    ");
        __builder.AddMarkupContent(90, "<p class=\"muted\">Med en server og en tjeneste ser OblaLin forskel på \"tjenesten er stoppet\" og \"tjenesten kører, men svarer ikke\".</p>\n\n    ");
        __builder.OpenElement(91, "fieldset");
        __builder.AddMarkupContent(92, "<legend>TCP-port, DNS-opslag og Dynamics AX-logon</legend>\n        ");
        __builder.OpenElement(93, "div");
        __builder.AddAttribute(94, "class", "support-contact");
        __builder.OpenElement(95, "label");
        __builder.AddContent(96, "Server / navn ");
    __builder.OpenElement(97, "input");
    __builder.AddAttribute(98, "name", "host");
    // Bounded by ServerHost.MaxLength instead of a literal; the host field is shared by the TCP,
    // DNS and logon settings in this fieldset.
    __builder.AddAttribute(99, "maxlength", ServerHost.MaxLength);
    __builder.AddAttribute(100, "value", Settings.Host);
    __builder.AddAttribute(101, "placeholder", "aos01.firma.local");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(102, "\n            ");
        __builder.OpenElement(103, "label");
        __builder.AddContent(104, "Port (TCP; AX: standard 2712; SQL: valgfri) ");
    __builder.OpenElement(105, "input");
    __builder.AddAttribute(106, "name", "port");
    __builder.AddAttribute(107, "inputmode", "numeric");
    __builder.AddAttribute(108, "pattern", "[0-9]*");
    __builder.AddAttribute(109, "maxlength", "5");
    __builder.AddAttribute(110, "value", 
            Settings.Port);
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(111, "\n            ");
        __builder.OpenElement(112, "label");
        __builder.AddContent(113, "Forventede adresser (DNS, valgfri) ");
    __builder.OpenElement(114, "input");
    __builder.AddAttribute(115, "name", "expectedAddresses");
    __builder.AddAttribute(116, "maxlength", "400");
    __builder.AddAttribute(117, "value", 
            string.Join(", ", Settings.ExpectedAddresses));
    __builder.AddAttribute(118, "placeholder", "10.0.0.5");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(119, "\n        ");
        __builder.OpenElement(120, "div");
        __builder.AddAttribute(121, "class", "support-contact");
        __builder.OpenElement(122, "label");
        __builder.AddContent(123, "AX-firma (valgfrit) ");
    __builder.OpenElement(124, "input");
    __builder.AddAttribute(125, "name", "company");
    // Ten characters at most for the company code, a tighter cap than the other free-text fields
    // here.
    __builder.AddAttribute(126, "maxlength", "10");
    __builder.AddAttribute(127, "value", Settings.Company);
    __builder.AddAttribute(128, "placeholder", "DAT");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(129, "\n            ");
        __builder.OpenElement(130, "label");
        __builder.AddContent(131, "AX object server (valgfri) ");
    __builder.OpenElement(132, "input");
    __builder.AddAttribute(133, "name", "objectServer");
    __builder.AddAttribute(134, "maxlength", "256");
    __builder.AddAttribute(135, "value", Settings.ObjectServer);
    __builder.AddAttribute(136, "placeholder", "01@aos01:2712");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(137, "\n            ");
        __builder.OpenElement(138, "label");
        __builder.AddContent(139, "AX-konfiguration (valgfri) ");
    __builder.OpenElement(140, "input");
    __builder.AddAttribute(141, "name", "configuration");
    __builder.AddAttribute(142, "maxlength", "128");
    __builder.AddAttribute(143, "value", 
            Settings.Configuration);
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(144, "\n        ");
        __builder.OpenElement(145, "label");
        __builder.AddAttribute(146, "class", "check");
        __builder.OpenElement(147, "span");
    __builder.OpenElement(148, "input");
    __builder.AddAttribute(149, "type", "checkbox");
    // Checkboxes post the value true only when ticked; an unticked box is left out of the form
    // data entirely, so its absence is how false reaches the receiver.
    __builder.AddAttribute(150, "name", "businessConnectorLogon");
    __builder.AddAttribute(151, "value", "true");
    __builder.AddAttribute(152, "checked", 
            Settings.BusinessConnectorLogon);
    __builder.CloseElement();
        __builder.AddMarkupContent(153, " AX: log på gennem .NET Business Connector, når den er installeret på agentens server (ellers testes kun porten)");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(154, "\n\n    ");
        __builder.OpenElement(155, "fieldset");
        __builder.AddMarkupContent(156, "<legend>HTTP(S)</legend>\n        ");
        __builder.OpenElement(157, "div");
        __builder.AddAttribute(158, "class", "support-contact");
        __builder.OpenElement(159, "label");
        __builder.AddContent(160, "Adresse ");
    __builder.OpenElement(161, "input");
    __builder.AddAttribute(162, "name", "url");
    // The URL length cap comes from SyntheticCheckValidation.MaxUrlLength rather than a literal,
    // so the browser limit moves with that constant.
    __builder.AddAttribute(163, "maxlength", SyntheticCheckValidation.MaxUrlLength);
    __builder.AddAttribute(164, "value", 
            Settings.Url);
    __builder.AddAttribute(165, "placeholder", "https://ep.firma.local/sites/DynamicsAx");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(166, "\n            ");
        __builder.OpenElement(167, "label");
        __builder.AddMarkupContent(168, "Forventet status (valgfri, standard 200–399) ");
    __builder.OpenElement(169, "input");
    __builder.AddAttribute(170, "name", "expectedStatus");
    __builder.AddAttribute(171, "maxlength", "100");
    __builder.AddAttribute(172, "value", 
            string.Join(", ", Settings.ExpectedStatus));
    __builder.AddAttribute(173, "placeholder", "200");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(174, "\n            ");
        __builder.OpenElement(175, "label");
        __builder.AddContent(176, "Forventet tekst (valgfri) ");
    __builder.OpenElement(177, "input");
    __builder.AddAttribute(178, "name", "expectedText");
    __builder.AddAttribute(179, "maxlength", "500");
    // The expected text is posted back verbatim; a blank field means no text is expected.
    __builder.AddAttribute(180, "value", 
            Settings.ExpectedText);
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(181, "\n        ");
        __builder.OpenElement(182, "label");
        __builder.AddAttribute(183, "class", "check");
        __builder.OpenElement(184, "span");
    __builder.OpenElement(185, "input");
    __builder.AddAttribute(186, "type", "checkbox");
    __builder.AddAttribute(187, "name", "useWindowsAuthentication");
    __builder.AddAttribute(188, "value", "true");
    // Same checkbox rule as above: posts true when ticked and is absent when not.
    __builder.AddAttribute(189, "checked", 
            Settings.UseWindowsAuthentication);
    __builder.CloseElement();
        __builder.AddMarkupContent(190, " Log på med agentens Windows-konto");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(191, "\n        ");
        __builder.OpenElement(192, "label");
        __builder.AddAttribute(193, "class", "check");
        __builder.OpenElement(194, "span");
    __builder.OpenElement(195, "input");
    __builder.AddAttribute(196, "type", "checkbox");
    __builder.AddAttribute(197, "name", "allowInvalidCertificate");
    __builder.AddAttribute(198, "value", "true");
    // Ticking this posts allowInvalidCertificate=true; the label states that the expiry date is
    // still checked.
    __builder.AddAttribute(199, "checked", 
            Settings.AllowInvalidCertificate);
    __builder.CloseElement();
        __builder.AddMarkupContent(200, " Accepter ugyldigt certifikat (fx selvsigneret); udløbsdatoen tjekkes stadig");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(201, "\n\n    ");
        __builder.OpenElement(202, "fieldset");
        __builder.AddMarkupContent(203, "<legend>SQL-login og forespørgsel</legend>\n        ");
        __builder.OpenElement(204, "div");
        __builder.AddAttribute(205, "class", "support-contact");
        __builder.OpenElement(206, "label");
        __builder.AddContent(207, "SQL Server ");
    __builder.OpenElement(208, "input");
    __builder.AddAttribute(209, "name", "server");
    // Bounded by ServerAddress.MaxServerLength, so the SQL server field follows that constant
    // rather than a fixed number.
    __builder.AddAttribute(210, "maxlength", ServerAddress.MaxServerLength);
    __builder.AddAttribute(211, "value", Settings.Server);
    __builder.AddAttribute(212, "placeholder", "sql01\\AX");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(213, "\n            ");
        __builder.OpenElement(214, "label");
        __builder.AddContent(215, "Database (valgfri) ");
    __builder.OpenElement(216, "input");
    __builder.AddAttribute(217, "name", "database");
    __builder.AddAttribute(218, "maxlength", "128");
    __builder.AddAttribute(219, "value", Settings.Database);
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(220, "\n            ");
        __builder.OpenElement(221, "label");
        __builder.AddMarkupContent(222, "Godkendelse\n                ");
        __builder.OpenElement(223, "select");
        __builder.AddAttribute(224, "name", "authentication");
        __builder.OpenElement(225, "option");
        __builder.AddAttribute(226, "value", "Windows");
        // Exact string match against the stored mode; if Authentication holds neither value, no
        // option is marked and the browser falls back to the first one, Windows.
        __builder.AddAttribute(227, "selected", Settings.Authentication == "Windows");
        __builder.AddContent(228, "Windows (agentens tjenestekonto)");
        __builder.CloseElement();
        __builder.AddMarkupContent(229, "\n                    ");
        __builder.OpenElement(230, "option");
        __builder.AddAttribute(231, "value", "SqlLogin");
        __builder.AddAttribute(232, "selected", Settings.Authentication == "SqlLogin");
        __builder.AddContent(233, "SQL-login");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(234, "\n        ");
        __builder.OpenElement(235, "div");
        __builder.AddAttribute(236, "class", "support-contact");
        __builder.OpenElement(237, "label");
        __builder.AddContent(238, "SQL-login ");
    __builder.OpenElement(239, "input");
    __builder.AddAttribute(240, "name", "userName");
    __builder.AddAttribute(241, "maxlength", "128");
    // Filled with the stored login name; unlike the password, this value is written back into the
    // page.
    __builder.AddAttribute(242, "value", Settings.UserName);
    __builder.AddAttribute(243, "autocomplete", "off");
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(244, "\n            ");
        __builder.OpenElement(245, "label");
        __builder.AddContent(246, "Adgangskode");
        // Only an existing check with a stored secret gets the hint that a blank password keeps
        // it; on creation Check is null, so the suffix is an empty string.
        __builder.AddContent(247, 
                (Check?.HasSecret ?? false) ? " (tom: behold den gemte)" : string.Empty);
    // Static markup with no value attribute, so the stored password is never sent to the page;
    // autocomplete new-password tells browsers not to fill a saved password in.
    __builder.AddMarkupContent(248, " <input name=\"password\" type=\"password\" maxlength=\"256\" autocomplete=\"new-password\">");
        __builder.CloseElement();
        __builder.AddMarkupContent(249, "\n            ");
        __builder.OpenElement(250, "label");
        __builder.AddMarkupContent(251, "Kryptering\n                ");
        __builder.OpenElement(252, "select");
        __builder.AddAttribute(253, "name", "encryption");
        __builder.OpenElement(254, "option");
        __builder.AddAttribute(255, "value", "Mandatory");
        // Same fallback as the authentication select: an Encryption value other than these two
        // marks nothing, and the browser then shows Påkrævet.
        __builder.AddAttribute(256, "selected", Settings.Encryption == "Mandatory");
        __builder.AddMarkupContent(257, "Påkrævet");
        __builder.CloseElement();
        __builder.AddMarkupContent(258, "\n                    ");
        __builder.OpenElement(259, "option");
        __builder.AddAttribute(260, "value", "Optional");
        __builder.AddAttribute(261, "selected", Settings.Encryption == "Optional");
        __builder.AddContent(262, "Valgfri (kun gamle instanser)");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(263, "\n        ");
        __builder.OpenElement(264, "label");
        __builder.AddAttribute(265, "class", "check");
        __builder.OpenElement(266, "span");
    __builder.OpenElement(267, "input");
    __builder.AddAttribute(268, "type", "checkbox");
    __builder.AddAttribute(269, "name", "trustServerCertificate");
    __builder.AddAttribute(270, "value", "true");
    // Unticked unless the stored setting is true; an unticked box is absent from the post.
    __builder.AddAttribute(271, "checked", 
            Settings.TrustServerCertificate);
    __builder.CloseElement();
        __builder.AddMarkupContent(272, " Stol på servercertifikatet");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(273, "\n        ");
        __builder.OpenElement(274, "label");
        __builder.AddMarkupContent(275, "Forespørgsel (valgfri, én SELECT; standard ");
        __builder.AddMarkupContent(276, "<code>SELECT 1</code>) ");
    __builder.OpenElement(277, "textarea");
    __builder.AddAttribute(278, "name", "query");
    __builder.AddAttribute(279, "maxlength", "4000");
    __builder.AddAttribute(280, "rows", "3");
        // The query is added as text content, so it is HTML-encoded rather than parsed as markup
        // and comes back unchanged in the post.
        __builder.AddContent(281, 
        Settings.Query);
    __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(282, "\n        ");
        __builder.AddMarkupContent(283, "<p class=\"muted\">Forespørgslen skal være én skrivebeskyttet SELECT (som community-reglerne) og køres i en transaktion, der altid rulles tilbage. Adgangskoden krypteres med agentens offentlige nøgle og kan kun læses af agenten; den vises aldrig igen.</p>");
        __builder.CloseElement();
        __builder.AddMarkupContent(284, "\n\n    ");
        __builder.OpenElement(285, "button");
        __builder.AddAttribute(286, "type", "submit");
        __builder.AddAttribute(287, "class", "button");
        // Button text is set by the parent through SubmitText and falls back to Gem.
        __builder.AddContent(288, SubmitText);
        __builder.CloseElement();
        __builder.CloseElement();
    }
    
    }
}
