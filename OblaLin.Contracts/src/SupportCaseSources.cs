/*
 * Defines string constants naming a support case's source: staff or customer.
 */
namespace OblaLin.Contracts;

public static class SupportCaseSources
{
    public const string Staff = "Staff";
    public const string Customer = "Customer";
}
