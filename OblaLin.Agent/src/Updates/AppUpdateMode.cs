namespace OblaLin.Agent.Updates;

/// <summary>Hvordan programopdateringer håndteres.</summary>
public enum AppUpdateMode
{
    /// <summary>
    /// Off, Notify and Automatic are the modes for handling program updates.
    /// </summary>
    Off,
    Notify,
    Automatic
}
