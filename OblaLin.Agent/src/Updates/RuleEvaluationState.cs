namespace OblaLin.Agent.Updates;

/// <summary>Hvor mange regelevalueringer der kører i processen; opdateringstjekket venter, mens nogen gør.</summary>
public static class RuleEvaluationState
{
    public static int EvaluationCount;
}
