/*
 * Shows one stored finding, chosen by the numeric id in the route, with its explanation,
 * measurements, recommendation, optional fix script and reference links. OnInitializedAsync loads
 * the finding and then reads the hub status to decide whether to offer a support case. When hub
 * insights JSON exists, it deserializes that JSON and matches it against the finding's rule id and
 * its instance's product version. BuildRenderTree shows a not-found heading when no finding is
 * loaded, and shows the first matched insight only while the finding is unresolved.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using OblaLin.Contracts;
using OblaLin.Core.Findings;
using OblaLin.Repository;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages
{
    [Route("/fund/{Id:long}")]
    public class FindingDetail : ComponentBase
    {
        [Inject] private Display Display { get; set; } = default!;
        [Inject] private InsightRepository Repository { get; set; } = default!;

        /// <summary>
        /// Bound from the {Id:long} route segment; a non-numeric segment does not match this route.
        /// </summary>
        [Parameter] public long Id { get; set; }

        private StoredFinding? _finding;
        /// <summary>
        /// Insights matched for this finding's rule and version; the list stays empty unless hub
        /// insights JSON exists.
        /// </summary>
        private IReadOnlyList<UpgradeInsight> _elsewhere = Array.Empty<UpgradeInsight>();
        /// <summary>
        /// Product version of the finding's instance; it stays null when insights are missing or
        /// the instance lookup returns null.
        /// </summary>
        private string? _version;
        /// <summary>
        /// Minimum customer count from the insights; it is 0 when the insights are absent or
        /// deserialize to null.
        /// </summary>
        private int _minCustomers;
        /// <summary>
        /// True only when a finding exists and the hub status reports that support cases are
        /// allowed.
        /// </summary>
        private bool _support;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The field is also null while OnInitializedAsync is still awaiting the repository.
            if (_finding is null)
            {
                builder.OpenComponent<PageTitle>(0);
                builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Ukendt fund · OblaLin Pro")));
                builder.CloseComponent();
                builder.AddMarkupContent(3, "\n    ");
                builder.AddMarkupContent(4, "<h1>Ukendt fund</h1>");
                return;
            }

            var finding = _finding;

            builder.OpenComponent<PageTitle>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(7, finding.Title);
                title.AddMarkupContent(8, " · OblaLin Pro");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\n\n");

            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "crumbs");
            builder.AddMarkupContent(12, "<a href=\"/\">Instanser</a> / ");
            builder.OpenElement(13, "a");
            // The instance name is escaped into a single path segment; for example, a space
            // becomes %20.
            builder.AddAttribute(14, "href", "/instanser/" + Uri.EscapeDataString(finding.InstanceName));
            builder.AddContent(15, finding.InstanceName);
            builder.CloseElement();
            builder.AddContent(16, " / ");
            builder.AddContent(17, finding.RuleId);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");

            builder.OpenElement(19, "h1");
            // Puts the id in a data attribute, and tabindex 0 lets keyboard and script move focus
            // to the heading.
            builder.AddAttribute(20, "data-finding-id", finding.FindingId);
            builder.AddAttribute(21, "tabindex", "0");
            builder.OpenComponent<SeverityBadge>(22);
            builder.AddComponentParameter(23, "Severity", (Severity?)finding.Severity);
            builder.CloseComponent();
            builder.AddContent(24, " ");
            builder.AddContent(25, finding.Title);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");

            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "lead");
            // For a resolved finding, the lead line begins with "Løst" and the resolve time,
            // before the first-seen and last-seen times.
            if (finding.ResolvedAt is { } resolvedAt)
            {
                builder.OpenElement(29, "span");
                builder.AddMarkupContent(30, "Løst ");
                builder.AddContent(31, Display.Time(resolvedAt));
                builder.AddMarkupContent(32, " · ");
                builder.CloseElement();
            }
            builder.AddMarkupContent(33, "    Set første gang ");
            builder.AddContent(34, Display.Time(finding.FirstSeenAt));
            builder.AddMarkupContent(35, " · senest ");
            builder.AddContent(36, Display.Time(finding.LastSeenAt));
            // An optional Subject is appended after a separator; null or empty adds nothing.
            if (!string.IsNullOrEmpty(finding.Subject))
            {
                builder.OpenElement(37, "span");
                builder.AddMarkupContent(38, " · ");
                builder.AddContent(39, finding.Subject);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_support)
            {
                builder.OpenElement(40, "p");
                builder.OpenElement(41, "a");
                builder.AddAttribute(42, "class", "button");
                // Ties the support form to this finding through the fund query value; for example,
                // id 42 gives /support?fund=42.
                builder.AddAttribute(43, "href", "/support?fund=" + finding.FindingId.ToString());
                builder.AddContent(44, "Opret supportsag");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(45, "section");
            builder.AddAttribute(46, "class", "panel");
            builder.AddMarkupContent(47, "<h2>Hvorfor er det et problem?</h2>\n    ");
            builder.OpenElement(48, "p");
            // AddContent encodes text, so the explanation, the recommendation and the script show
            // literally and are never parsed as HTML.
            builder.AddContent(49, finding.Explanation);
            builder.CloseElement();
            builder.CloseElement();

            // The measurements table appears only with at least one evidence entry, and each entry
            // becomes a name header beside a value cell.
            if (finding.Evidence.Count > 0)
            {
                builder.OpenElement(50, "section");
                builder.AddAttribute(51, "class", "panel");
                builder.AddMarkupContent(52, "<h2>Målinger</h2>\n        ");
                builder.OpenElement(53, "table");
                builder.AddAttribute(54, "class", "evidence");
                foreach (var evidence in finding.Evidence)
                {
                    builder.OpenElement(55, "tr");
                    builder.OpenElement(56, "th");
                    builder.AddContent(57, evidence.Name);
                    builder.CloseElement();
                    builder.OpenElement(58, "td");
                    builder.AddContent(59, evidence.Value);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(60, "section");
            builder.AddAttribute(61, "class", "panel recommendation");
            builder.AddMarkupContent(62, "<h2>Hvad skal jeg gøre?</h2>\n    ");
            builder.OpenElement(63, "p");
            builder.AddContent(64, finding.Recommendation);
            builder.CloseElement();
            // The script block is omitted when FixScript is null or empty.
            if (!string.IsNullOrEmpty(finding.FixScript))
            {
                builder.AddMarkupContent(65, "<h3>Forslag til script</h3>\n        ");
                builder.AddMarkupContent(66, "<p class=\"muted\">Gennemgå og test scriptet, før det køres. OblaLin Pro kører det aldrig selv.</p>\n        ");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "script");
                // The button's data-copy value matches the id of the pre below, so the two must
                // stay the same string.
                builder.AddMarkupContent(69, "<button type=\"button\" class=\"copy\" data-copy=\"fix-script\">Kopiér</button>\n            ");
                builder.OpenElement(70, "pre");
                builder.AddAttribute(71, "id", "fix-script");
                builder.AddContent(72, finding.FixScript);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The insight appears only for an unresolved finding when the matcher returned
            // entries, and only the first entry is shown.
            if (_elsewhere.Count > 0 && finding.ResolvedAt is null)
            {
                var insight = _elsewhere[0];
                builder.OpenElement(73, "section");
                builder.AddAttribute(74, "class", "panel insight");
                builder.AddMarkupContent(75, "<h2>Erfaring fra OblaLin-kunder</h2>\n        ");
                builder.OpenElement(76, "p");
                builder.AddMarkupContent(77, "\n            Hos ");
                builder.OpenElement(78, "strong");
                builder.AddContent(79, insight.Customers);
                builder.AddContent(80, " kunder");
                builder.CloseElement();
                builder.AddMarkupContent(81, " forsvandt dette fund efter opdatering til\n            ");
                builder.OpenElement(82, "strong");
                // With a level, the target reads "level (build)"; for example, level L and build B
                // give "L (B)". Without a level, only the build is shown.
                builder.AddContent(83, insight.ToLevel is { } level ? level + " (" + insight.ToBuild + ")" : insight.ToBuild);
                builder.CloseElement();
                builder.AddMarkupContent(84, "\n            (");
                builder.AddContent(85, insight.Resolved);
                builder.AddContent(86, " af ");
                // The instance total is resolved plus persisted; for example, 8 resolved and 2
                // persisted reads "8 af 10".
                builder.AddContent(87, insight.Resolved + insight.Persisted);
                builder.AddMarkupContent(88, " instanser). Instansen kører ");
                builder.AddContent(89, _version);
                builder.AddMarkupContent(90, ".\n        ");
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n        ");
                builder.OpenElement(92, "p");
                builder.AddAttribute(93, "class", "muted");
                builder.AddMarkupContent(94, "Tal fra OblaLin Hub, samlet anonymt på tværs af mindst ");
                builder.AddContent(95, _minCustomers);
                builder.AddMarkupContent(96, " kunder. Det er en sammenhæng, ikke en garanti: læs anbefalingen ovenfor, og test opdateringen først.");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (finding.References.Count > 0)
            {
                builder.OpenElement(97, "section");
                builder.AddAttribute(98, "class", "panel");
                builder.AddMarkupContent(99, "<h2>Læs mere</h2>\n        ");
                builder.OpenElement(100, "ul");
                foreach (var reference in finding.References)
                {
                    builder.OpenElement(101, "li");
                    builder.OpenElement(102, "a");
                    // The reference URL is used as given. target _blank opens a new tab, and
                    // noopener noreferrer withholds window.opener and the referrer from the opened
                    // page.
                    builder.AddAttribute(103, "href", reference.Url);
                    builder.AddAttribute(104, "rel", "noopener noreferrer");
                    builder.AddAttribute(105, "target", "_blank");
                    builder.AddContent(106, reference.Title);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // A null result leaves every other field at its default, and the page renders the
            // not-found heading.
            _finding = await Repository.GetFindingAsync(Id);
            // The && short-circuits, so hub status is read only for an existing finding; a null
            // status or any value other than true leaves support off.
            _support = _finding is not null
                && (await Repository.GetHubStatusAsync())?.AllowsSupportCases == true;
            if (_finding is null)
            {
                return;
            }

            // Without insights JSON the method stops here, so _elsewhere stays empty, _version
            // stays null and the insight section is never rendered.
            var json = await Repository.GetHubInsightsJsonAsync();
            if (json is null)
            {
                return;
            }

            // JsonSerializerOptions.Web uses camelCase names and case-insensitive matching. A JSON
            // null yields a null object, which the ?? below turns into 0 customers.
            var insights = JsonSerializer.Deserialize<HubInsights>(json, JsonSerializerOptions.Web);
            // The instance is found by the name stored on the finding, and its product version is
            // used for matching and for the "Instansen kører" text.
            var instance = await Repository.GetInstanceAsync(_finding.InstanceName);
            _version = instance?.ProductVersion;
            _minCustomers = insights?.MinCustomers ?? 0;
            // Matching receives the insights, the finding's rule id and the instance version,
            // which may be null.
            _elsewhere = HubInsightMatcher.For(insights, _finding.RuleId, _version);
        }
    }
}
