/*
 * Holds retention periods in days, with defaults such as fourteen days for raw data.
 */
namespace OblaLin.Repository;

public sealed class RetentionOptions
{
    public int RawDays { get; set; } = 14;
    public int HourlyDays { get; set; } = 400;
    public int EventDays { get; set; } = 90;
    public int ResolvedFindingDays { get; set; } = 365;
}
