namespace OblaLin.Reports;

using OblaLin.Repository;

/// <summary>Formularens rækkefølgenøgle over i det repositoryet går efter.</summary>
public static class AnalysisOrder
{
    /// <summary>Ukendt nøgle giver samlet varighed i stedet for at afbryde indlæsningen.</summary>
    public static TopQueryOrder Parse(string? value) => value switch
    {
        "cpu" => TopQueryOrder.Cpu,
        "varighed" => TopQueryOrder.Duration,
        "laesninger" => TopQueryOrder.Reads,
        "koersler" => TopQueryOrder.Executions,
        _ => TopQueryOrder.Duration,
    };
}
