/*
 * Data granularity of a window; Raw means five-minute samples, otherwise hourly values.
 */
namespace OblaLin.Reports;

public enum WindowResolution
{
    Raw = 0,
    Hourly = 1,
}
