namespace OblaLin.Core.Configuration;

/// <summary>
/// Fejl med en lagret adgangskode som ikke kan læses på ny — fx fordi den er krypteret til en anden agent-nøgle, eller  <br/>
/// fordi en envelope er brudt. Forsigtig besked, intet tekniske detaljer lækker ud gennem fejlteksten.  <br/>
/// </summary>
public sealed class CredentialException : Exception
{
    public CredentialException()
    {
    }

    /// <summary>
    /// Message is shown to the operator, so it should carry no technical detail.
    /// </summary>
    public CredentialException(string message) : base(message)
    {
    }

    /// <summary>
    /// The inner exception keeps the cryptographic cause for logs while the message stays plain.
    /// </summary>
    public CredentialException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
