/*
 * Builds the whole HTML page around every route. The root is Danish-language. The head holds the
 * font preload, the icon, the stylesheet, the theme script and a HeadOutlet for head content that
 * pages add. The body hosts Routes and then two scripts. Each asset path goes through the
 * component's Assets collection, which maps a logical file name to the URL actually served.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Hosting;

namespace OblaLin.Web.Components;

public class App : ComponentBase
{
    /// <summary>
    /// Sequence numbers 0 to 33 are fixed constants that rise in source order, which render-tree
    /// diffing relies on, so new elements need unused numbers. The theme script in head runs before
    /// the body is parsed. The font preload carries crossorigin because fonts are fetched in CORS
    /// mode, and without it the preloaded file is not reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) { __builder.AddMarkupContent(0, "<!DOCTYPE html>\n"); __builder.OpenElement(1,"html"); __builder.AddAttribute(2,"lang","da"); __builder.OpenElement(3,"head"); __builder.AddMarkupContent(4,"<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <base href=\"/\">\n    "); __builder.OpenElement(5,"link"); __builder.AddAttribute(6,"rel","preload"); __builder.AddAttribute(7,"href",Assets["fonts/inter-latin-wght-normal.woff2"]); __builder.AddAttribute(8,"as","font"); __builder.AddAttribute(9,"type","font/woff2"); __builder.AddAttribute(10,"crossorigin"); __builder.CloseElement(); __builder.AddMarkupContent(11,"\n    "); __builder.OpenElement(12,"link"); __builder.AddAttribute(13,"rel","icon"); __builder.AddAttribute(14,"type","image/svg+xml"); __builder.AddAttribute(15,"href",Assets["favicon.svg"]); __builder.CloseElement(); __builder.AddMarkupContent(16,"\n    "); __builder.OpenElement(17,"link"); __builder.AddAttribute(18,"rel","stylesheet"); __builder.AddAttribute(19,"href",Assets["app.css"]); __builder.CloseElement(); __builder.AddMarkupContent(20,"\n    "); __builder.OpenElement(21,"script"); __builder.AddAttribute(22,"src",Assets["theme.js"]); __builder.CloseElement(); __builder.AddMarkupContent(23,"\n    "); __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.HeadOutlet>(24); __builder.CloseComponent(); __builder.CloseElement(); __builder.AddMarkupContent(25, "\n"); __builder.OpenElement(26,"body"); __builder.OpenComponent<Routes>(27); __builder.CloseComponent(); __builder.AddMarkupContent(28,"\n    "); __builder.OpenElement(29,"script"); __builder.AddAttribute(30,"src",Assets["app.js"]); __builder.CloseElement(); __builder.AddMarkupContent(31,"\n    "); __builder.OpenElement(32,"script"); __builder.AddAttribute(33,"src",Assets["support-menu.js"]); __builder.CloseElement(); __builder.CloseElement(); __builder.CloseElement(); }
}
