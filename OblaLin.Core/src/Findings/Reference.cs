using System;

namespace OblaLin.Core.Findings;

/// <summary>
/// An external link attached to a <see cref="Finding"/> — typically a vendor knowledge
/// article (a Microsoft Learn page, community guidance) that explains the issue and the
/// recommended remediation.
/// </summary>
/// <param name="Title">Display text for the link.</param>
/// <param name="Url">Absolute URI of the reference.</param>
public sealed record Reference(string Title, Uri Url);
