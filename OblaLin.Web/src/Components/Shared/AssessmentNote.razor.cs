/*
 * Renders one assessment as a block: a level badge, the summary, an optional next-step line with
 * an optional «Se mere» link, and the explanation folded into a details element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Reports;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// Vurderingen med navn — og begrundelsen bag den, foldet ind under den.
/// </summary>
public class AssessmentNote : ComponentBase
{
    /// <summary>
    /// Must be supplied before rendering, since the null! default fails at the first Level or
    /// LevelText access.
    /// </summary>
    [Parameter, EditorRequired] public Assessment Assessment { get; set; } = null!;

    /// <summary>Den tekniske begrundelse bag vurderingen.</summary>
    [Parameter] public string? Explanation { get; set; }

    /// <summary>
    /// Instansen som linket «Se mere» peger ind i; uden den vises linket ikke.
    /// </summary>
    [Parameter] public string? InstanceName { get; set; }

    /// <summary>
    /// A level outside the three gives the class "assess " with only the base class.
    /// </summary>
    private string CssClass => Assessment.Level switch
    {
        AssessmentLevel.Ok => "ok",
        AssessmentLevel.Note => "note",
        AssessmentLevel.Act => "act",
        _ => string.Empty,
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "assessment");
        __builder.OpenElement(2, "span");
        // For AssessmentLevel.Act this yields "assess act".
        __builder.AddAttribute(3, "class", "assess " + CssClass);
        __builder.AddContent(4, Assessment.LevelText);
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\n    ");
        __builder.AddContent(6, Assessment.Summary);
        if (Assessment.NextStep is { } nextStep)
        {
            __builder.OpenElement(7, "div");
            __builder.AddMarkupContent(8, "<strong>Næste skridt:</strong> ");
            __builder.AddContent(9, nextStep);
            // The link needs both Link and InstanceName and sits inside the next-step div, so it
            // never appears without a next step.
            if (Assessment.Link is { } link && InstanceName is not null)
            {
                __builder.OpenElement(10, "a");
                // Only the instance name is escaped: InstanceName "SQL01\PROD" with Link "jobs"
                // gives "/instanser/SQL01%5CPROD/jobs".
                __builder.AddAttribute(11, "href", "/instanser/" + Uri.EscapeDataString(InstanceName) + "/" + link);
                __builder.AddContent(12, "Se mere");
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // Any non-null explanation, even an empty one, renders the details element.
        if (Explanation is { } explanation)
        {
            __builder.OpenElement(13, "details");
            __builder.AddMarkupContent(14, "<summary>Hvad betyder det?</summary>");
            __builder.OpenElement(15, "p");
            __builder.AddContent(16, explanation);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
