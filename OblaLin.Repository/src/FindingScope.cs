/*
 * Holds the two scope values, Server and Check, as string constants.
 */
namespace OblaLin.Repository;

public static class FindingScope
{
    public const string Server = "Server";
    public const string Check = "Check";
}
