/*
 * Holds the optional comment and requester for closing a support case, and checks their lengths.
 */
namespace OblaLin.Contracts;

public sealed record SupportCaseCloseRequest(string? Comment, string? RequestedBy)
{
    public const int MaxComment = 1000;

    public string? Validate()
    {
        // A null field makes this comparison false, so it passes; the first failing check's
        // message is returned.
        if (Comment?.Length > MaxComment) return $"Kommentaren må højst være {MaxComment} tegn.";
        if (RequestedBy?.Length > SupportCaseRequest.MaxRequestedBy) return "Brugernavnet er for langt.";
        return null;
    }
}
