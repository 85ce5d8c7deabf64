namespace OblaLin.Updates;

/// <summary>En del af produktet, som en opdatering udskifter: servicen der standses og startes igen, og mappen med dens filer.</summary>
public sealed record UpdateComponent(string Service, string Directory);
