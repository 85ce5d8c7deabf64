/*
 * Shows the SQL Server error-log events stored for one named instance over a chosen number of
 * days. OnParametersSetAsync clamps the day count and looks the instance up by name. Only if the
 * instance exists does it load that instance's "error-log" snapshot and the events in the window
 * ending now. BuildRenderTree then renders from these three fields, or only a not-found message
 * when no instance matched. The two static helpers turn the snapshot's source and each event's
 * category code into Danish labels.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using OblaLin.Contracts;
using OblaLin.Core.Data;
using OblaLin.Repository;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages
{
    [Route("/instanser/{Name}/fejllog")]
    public class ErrorLogPage : ComponentBase
    {
        /// <summary>
        /// Route value from {Name}; it is used for the repository lookup and, encoded by
        /// AddContent, in the not-found text.
        /// </summary>
        [Parameter] public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Optional ?Dage= query value. OnParametersSetAsync overwrites it with a clamped value
        /// before its first await, so it has a value whenever the page renders, which the
        /// Dage!.Value below relies on.
        /// </summary>
        [SupplyParameterFromQuery] public int? Dage { get; set; }

        [Inject] private Display Display { get; set; } = default!;

        [Inject] private InsightRepository Repository { get; set; } = default!;

        /// <summary>
        /// All three fields are filled by OnParametersSetAsync. _instance stays null when no
        /// instance has the given name, and _events starts empty so the loop never sees a null
        /// list.
        /// </summary>
        private InstanceOverview? _instance;
        private ErrorLogSnapshot? _snapshot;
        private IReadOnlyList<StoredErrorLogEvent> _events = Array.Empty<StoredErrorLogEvent>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A missing instance ends rendering here, so nothing below needs to null-check
            // _instance.
            if (_instance is null)
            {
                builder.OpenComponent<PageTitle>(0);
                builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Ukendt instans · OblaLin Pro")));
                builder.CloseComponent();
                builder.AddMarkupContent(3, "\n    ");
                builder.AddMarkupContent(4, "<h1>Ukendt instans</h1>\n    ");
                builder.OpenElement(5, "p");
                builder.AddContent(6, "Der findes ingen instans med navnet ");
                builder.OpenElement(7, "strong");
                builder.AddContent(8, Name);
                builder.CloseElement();
                builder.AddContent(9, ".");
                builder.CloseElement();
                return;
            }

            // Copied to a local so the title lambda, which runs later when PageTitle renders its
            // content, captures the name itself.
            var instanceName = _instance.Name;
            builder.OpenComponent<PageTitle>(10);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(12, "Fejllog · ");
                title.AddContent(13, instanceName);
                title.AddMarkupContent(14, " · OblaLin Pro");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\n");

            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "crumbs");
            builder.AddMarkupContent(18, "<a href=\"/\">Instanser</a> / ");
            builder.OpenElement(19, "a");
            // EscapeDataString keeps the name as one path segment; for example, SQL01\PROD becomes
            // SQL01%5CPROD in the link.
            builder.AddAttribute(20, "href", "/instanser/" + Uri.EscapeDataString(instanceName));
            builder.AddContent(21, instanceName);
            builder.CloseElement();
            builder.AddContent(22, " / Fejllog");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n");
            builder.AddMarkupContent(24, "<h1>Fejllog</h1>\n");
            builder.AddMarkupContent(25, "<p class=\"lead\">Vigtige hændelser i SQL Servers fejllog: beskadigede sider, langsom I/O, alvorlige fejl, mislykkede logins, stack dumps og availability group-fejl. Gentagelser er lagt sammen. Læses hvert 5. minut.</p>");

            // With no snapshot stored yet, the else branch explains that the first read is still
            // pending instead of showing source and time.
            if (_snapshot is { } snapshot)
            {
                builder.OpenElement(26, "p");
                builder.AddAttribute(27, "class", "muted");
                builder.AddContent(28, "Kilde: ");
                builder.AddContent(29, SourceText(snapshot.Source));
                builder.AddMarkupContent(30, ", senest læst ");
                // CapturedAt is converted with UtcDateTime so Display.Ago receives a UTC DateTime.
                builder.AddContent(31, Display.Ago(snapshot.CapturedAt.UtcDateTime));
                builder.AddContent(32, ".");
                builder.CloseElement();

                // A non-null Coverage string appears as a warning box; AddContent encodes it, so
                // it shows as text, not markup.
                if (snapshot.Coverage is { } coverage)
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "alert warn");
                    builder.AddContent(35, coverage);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(36, "<p class=\"muted\">Fejlloggen er endnu ikke læst. Den læses første gang inden for 5 minutter efter opgradering.</p>");
            }

            builder.OpenElement(37, "section");
            builder.AddAttribute(38, "class", "card");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "card-head");
            builder.AddMarkupContent(41, "<h2>Hændelser</h2>");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "muted");
            builder.AddContent(44, "seneste ");
            // Shows the clamped value; for example, a request with ?Dage=365 reads "seneste 90
            // dage".
            builder.AddContent(45, Dage);
            builder.AddContent(46, " dage");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n    ");

            builder.OpenComponent<PeriodLinks>(48);
            builder.AddComponentParameter(49, "Days", Dage!.Value);
            builder.CloseComponent();

            if (_events.Count == 0)
            {
                builder.AddMarkupContent(50, "<p class=\"muted\">Ingen vigtige hændelser i perioden.</p>");
            }
            else
            {
                builder.OpenElement(51, "table");
                builder.AddMarkupContent(52, "<thead><tr><th>Seneste</th><th>Type</th><th class=\"num\">Fejl</th><th class=\"num\">Severity</th><th class=\"num\">Antal</th><th>Eksempel</th></tr></thead>\n            ");
                builder.OpenElement(53, "tbody");
                // Every row reuses the same literal sequence numbers, because Blazor's diffing
                // keys them to source positions, not to list items.
                foreach (var ev in _events)
                {
                    // Only the Corruption and StackDump codes mark a row with the bad class; every
                    // other category gets an empty class attribute.
                    var serious = ev.Category is "Corruption" or "StackDump";

                    builder.OpenElement(54, "tr");
                    builder.AddAttribute(55, "class", serious ? "bad" : "");

                    builder.OpenElement(56, "td");
                    builder.AddAttribute(57, "class", "nowrap");
                    builder.AddContent(58, Display.Time(ev.LastAt));
                    builder.CloseElement();
                    builder.AddMarkupContent(59, "\n                        ");

                    builder.OpenElement(60, "td");
                    builder.AddContent(61, CategoryText(ev.Category));
                    builder.CloseElement();
                    builder.AddMarkupContent(62, "\n                        ");

                    builder.OpenElement(63, "td");
                    builder.AddAttribute(64, "class", "num");
                    // Error and Severity are nullable; a missing value shows an en dash, and so
                    // does a missing Sample below.
                    builder.AddContent(65, ev.Error?.ToString() ?? "–");
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\n                        ");

                    builder.OpenElement(67, "td");
                    builder.AddAttribute(68, "class", "num");
                    builder.AddContent(69, ev.Severity?.ToString() ?? "–");
                    builder.CloseElement();
                    builder.AddMarkupContent(70, "\n                        ");

                    builder.OpenElement(71, "td");
                    builder.AddAttribute(72, "class", "num");
                    builder.AddContent(73, ev.Count);
                    builder.CloseElement();
                    builder.AddMarkupContent(74, "\n                        ");

                    builder.OpenElement(75, "td");
                    builder.AddAttribute(76, "class", "mono small");
                    builder.AddContent(77, ev.Sample ?? "–");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(78, "\n\n");
            builder.AddMarkupContent(79, "<section class=\"card\"><details><summary>Hvad betyder det?</summary>\n        <p>SQL Servers fejllog er instansens dagbog. OblaLin Pro bruger den bedste kilde, agentens rettigheder giver: selve fejlloggen kun med serverrollen securityadmin (gives ikke som standard), med rettigheden ALTER TRACE (valgfri i grant-least-privilege.sql) default trace med alvorlige fejl og mislykkede logins, og ellers kun fejlnumre fra SQL Servers exception ring buffer. Langsom I/O (833) og stack dumps ses kun i selve fejlloggen. Beskadigede sider (823/824/825) og I/O over 15 sekunder (833) peger næsten altid på storage og skal undersøges med det samme.</p></details></section>");
        }

        protected override async Task OnParametersSetAsync()
        {
            // A missing value defaults to 7, and the result is then forced into 1..90: null
            // becomes 7, 0 becomes 1 and 365 becomes 90.
            Dage = Math.Clamp(Dage ?? 7, 1, 90);

            // Every parameter change reloads from the repository; for an unknown name the snapshot
            // and events are not fetched and rendering stops at the not-found branch.
            _instance = await Repository.GetInstanceAsync(Name);
            if (_instance is null)
            {
                return;
            }

            // Reads the snapshot stored for this instance under the "error-log" key as an
            // ErrorLogSnapshot; a null result selects the not-yet-read text when rendering.
            _snapshot = await Repository.GetSnapshotAsync<ErrorLogSnapshot>(_instance.InstanceId, "error-log");

            // A single captured instant is used for both bounds, so the window spans exactly Dage
            // days and ends at load time.
            var now = DateTimeOffset.UtcNow;
            _events = await Repository.GetErrorLogEventsAsync(_instance.InstanceId, now.AddDays(-Dage.Value), now, 500);
        }

        /// <summary>
        /// Any source other than ErrorLog and DefaultTrace, including a value not named in the
        /// enum, is described as the exception ring buffer.
        /// </summary>
        public static string SourceText(ErrorLogSource source) => source switch
        {
            ErrorLogSource.ErrorLog => "fejlloggen",
            ErrorLogSource.DefaultTrace => "default trace (alvorlige fejl og mislykkede logins)",
            _ => "exception ring buffer (kun fejlnumre)"
        };

        /// <summary>
        /// An unknown code is shown unchanged; for example, "Other" stays "Other". Row highlighting
        /// compares the raw codes, not these labels.
        /// </summary>
        public static string CategoryText(string category) => category switch
        {
            "Corruption" => "Beskadigede sider",
            "SlowIo" => "I/O over 15 s",
            "LoginFailed" => "Mislykkede logins",
            "StackDump" => "Stack dump",
            "AvailabilityGroup" => "Availability group",
            "Severe" => "Alvorlig fejl",
            _ => category
        };
    }
}
