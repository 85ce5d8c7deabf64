/*
 * Grades an assessment; the report skips Unknown and colors Act red.
 */
namespace OblaLin.Reports;

public enum AssessmentLevel
{
    Unknown = 0,
    Ok = 1,
    Note = 2,
    Act = 3,
}
