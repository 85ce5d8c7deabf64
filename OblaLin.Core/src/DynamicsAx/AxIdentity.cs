using OblaLin.Core.Data;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// The AX-<see cref="AxUser" /> behind one SQL session.
///
/// The host seen in the measurements is the AOS on a three-tier install and the user's own machine
/// on a two-tier client. The AX user itself is only known where the AOS has set CONTEXT_INFO on the
/// session.
/// </summary>
/// <param name="AxUser">
/// AX user id. Absent when the AOS has not set connection context — stated with the reason.
/// </param>
/// <param name="AxSessionId">
/// AX session id: the first all-digit word of the context, where there is one.
/// </param>
/// <param name="Source">
/// <c>context_info</c> or <c>ikke tilgængelig</c>.
/// </param>
public sealed record AxSessionIdentity(
    string? AxUser,
    int? AxSessionId,
    string Source,
    string Explanation,
    string? RawContext = null)
{
    public bool Known => AxUser is not null;
}

/// <summary>
/// Maps one SQL session to the AX identity behind it.
/// </summary>
public static class AxSessionMapper
{
    public static AxSessionIdentity Map(SessionInfo session, AxVersion version)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Decoded before the version check so every result, including the unavailable ones, keeps
        // the raw context.
        var raw = Decode(session.ContextInfo);

        // These versions never report a user, even when CONTEXT_INFO decodes, so the raw text is
        // kept only for display.
        if (version is AxVersion.Ax2009 or AxVersion.Ax2012R2)
            return new AxSessionIdentity(
                AxUser: null, AxSessionId: null,
                Source: "ikke tilgængelig",
                Explanation: $"{AxVersions.Text(version)} sætter ikke CONTEXT_INFO, så AX-brugeren kan ikke ses "
                           + "fra SQL Server. Værten under målingerne er AOS'en ved en 3-lags-installation og "
                           + "brugerens egen pc ved en 2-lags-klient. Brugeren kan findes i AX under Online "
                           + "brugere ud fra tidspunktet og værten.",
                RawContext: raw);

        if (raw is not null)
        {
            // The first word with letters is taken as the AX user, the first all-digit word as the
            // session id. Whatever cannot be split apart stays raw.
            var fields = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // With whitespace splitting, a word like "u123" counts as the user because it has a
            // letter, so the first such word wins even if a digit word comes before it.
            var user = fields.FirstOrDefault(token => token.Any(char.IsLetter));
            // NumberStyles.None rejects signs and spaces, and a digit run too large for int fails
            // TryParse, so the session id is then null while the user is still returned.
            var sessionId = fields.FirstOrDefault(token => token.All(char.IsAsciiDigit));
            int? id = sessionId is not null && int.TryParse(sessionId, System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;

            // Context with digits but no letters falls through to the "not set" answer, which
            // still carries the raw text.
            if (user is not null)
                return new AxSessionIdentity(user, id, "context_info",
                    "Fra CONTEXT_INFO, som AOS'en sætter, når connectioncontext er slået til (første ord med "
                  + "bogstaver er taget som AX-brugeren; tekstformatet er dokumenteret af Microsoft for AX "
                  + "2012, men ikke verificeret mod kundedata – se den rå CONTEXT_INFO under målingerne).",
                    RawContext: raw);
        }

        return new AxSessionIdentity(
            AxUser: null, AxSessionId: null,
            Source: "ikke tilgængelig",
            Explanation: "AOS'en har ikke sat CONTEXT_INFO på sessionen. Slå connectioncontext til i "
                       + "AOS-konfigurationen (registreringsdatabasen på AOS-serveren, kræver genstart af "
                       + "AOS) for at se AX-brugeren bag SQL-sessioner.",
            RawContext: raw);
    }

    /// <summary>
    /// CONTEXT_INFO decoded to a string. Returns null when the value is blank, not hex, all zero
    /// bytes, or not mostly printable.
    /// </summary>
    public static string? Decode(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;

        byte[] bytes;
        // A leading "0x" is accepted in either case; any other non-hex input, or an odd digit
        // count, makes FromHexString throw and the method return null.
        try { bytes = Convert.FromHexString(hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex); }
        catch (FormatException) { return null; }

        // Trailing zero bytes are dropped first, since CONTEXT_INFO is padded with zeros; a value
        // of only zeros gives null.
        var end = bytes.Length;
        while (end > 0 && bytes[end - 1] == 0) --end;
        if (end == 0)
            return null;

        // When every second byte is zero on four bytes or more, the bytes are read as UTF-16 LE,
        // otherwise as Latin-1. Control characters are blanked; no transliteration.
        var odd = Enumerable.Range(0, (end + 1) / 2).All(i => 2 * i + 1 >= end || bytes[2 * i + 1] == 0);
        // Four decoded bytes or more with every odd-indexed byte zero are read as UTF-16 LE; an
        // odd end is rounded up to the next even byte, e.g. end 5 reads 6 bytes, capped at the
        // array length.
        var text = new string((odd && end >= 4
            ? System.Text.Encoding.Unicode.GetString(bytes, 0, Math.Min(bytes.Length, end + end % 2))
            : System.Text.Encoding.Latin1.GetString(bytes, 0, end))
            .Select(c => char.IsControl(c) ? ' ' : c)
            .ToArray()).Trim();

        // A string that is not mostly printable is not the AX string it looks like.
        return text.Length > 0 && text.Count(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or '@' or '\\' or '_'
               or 'Æ' or 'Ø' or 'Å' or 'æ' or 'ø' or 'å') >= text.Length * 0.8
            ? text
            : null;
    }
}
