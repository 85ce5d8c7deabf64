/*
 * Outcome of a control check: met, not met, unmeasured, inapplicable, manual.
 */
namespace OblaLin.Reports;

public enum ControlStatus
{
    Met = 0,
    NotMet = 1,
    NotMeasured = 2,
    NotApplicable = 3,
    ManualCheck = 4,
}
