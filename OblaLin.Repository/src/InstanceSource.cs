/*
 * Two string constants, Web and ConfigFile, stored as text rather than enum values.
 */
namespace OblaLin.Repository;

public static class InstanceSource
{
    public const string Web = "Web";
    public const string ConfigFile = "ConfigFile";
}
