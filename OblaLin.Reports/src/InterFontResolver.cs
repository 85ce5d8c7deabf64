namespace OblaLin.Reports;

using PdfSharpCore.Fonts;

/// <summary>
/// Serves the embedded Inter faces (Fonts/*.ttf) to PdfSharpCore, so every report draws with the same font on any
/// machine. The reports use regular and bold; italic is simulated.
/// </summary>
public sealed class InterFontResolver : IFontResolver
{
    private static readonly Lock Gate = new();

    /// <summary>Makes this the global font resolver; later calls leave it in place.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is not InterFontResolver)
            {
                GlobalFontSettings.FontResolver = new InterFontResolver();
            }
        }
    }

    public string DefaultFontName => "Inter";

    // Every family resolves to Inter: it is the only font the reports name.
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        new(isBold ? "Inter-Bold" : "Inter-Regular", false, isItalic);

    public byte[] GetFont(string faceName)
    {
        using var stream = typeof(InterFontResolver).Assembly.GetManifestResourceStream($"OblaLin.Reports.Fonts.{faceName}.ttf")
            ?? throw new InvalidOperationException($"Skrifttypen {faceName} mangler i OblaLin.Reports.");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }
}
