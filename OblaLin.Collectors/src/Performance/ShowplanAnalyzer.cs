using System.Xml;
using System.Xml.Linq;
using OblaLin.Core.Data;

namespace OblaLin.Collectors.Performance;

/// <summary>
/// Decides what is worth saying about a showplan and says it as a plain list of facts —
/// "this is why it is slow" is the user's conclusion, never emitted here. Safe because
/// the input arrived over the wire: no DTD processing, bounded length, and every value
/// read as text.
/// </summary>
internal static class ShowplanAnalyzer
{
    /// <summary>Plans above this size are not analyzed.</summary>
    public const int MaxPlanLength = 4_194_304;

    private static readonly XNamespace Ns = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";

    public static PlanWarnings Analyze(string? planXml)
    {
        // A null, empty or oversized plan is flagged as not analyzed rather than reported as
        // having no warnings.
        if (string.IsNullOrEmpty(planXml) || planXml.Length > MaxPlanLength)
        {
            return new PlanWarnings { NotAnalyzed = true };
        }

        XDocument document;
        try
        {
            // DTD processing is prohibited and no resolver is set, so the parser cannot expand
            // entities or fetch external resources.
            using var reader = XmlReader.Create(new StringReader(planXml), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return new PlanWarnings { NotAnalyzed = true };
        }

        // Only the conversions whose ConvertIssue is "Seek Plan" are kept. Say what
        // causes it, never what to do.
        var conversions = document.Descendants(Ns + "PlanAffectingConvert")
            .Where(c => (string?)c.Attribute("ConvertIssue") == "Seek Plan")
            .Select(c => (string?)c.Attribute("Expression"))
            .OfType<string>()
            .Distinct()
            .ToList();

        // The attribute is an xs:boolean, so both the lexical forms "true" and "1" count.
        var noJoinPredicate = document.Descendants(Ns + "Warnings")
            .Any(w => (string?)w.Attribute("NoJoinPredicate") is "true" or "1");

        var udfs = document.Descendants(Ns + "UserDefinedFunction")
            .Select(f => (string?)f.Attribute("FunctionName"))
            .OfType<string>()
            .Distinct()
            .ToList();

        // Only the columns the optimizer wanted and could not have — an
        // UnmatchedIndexes/FilteredIndex entry points at an index, and this class never
        // names one.
        var columns = document.Descendants(Ns + "ColumnsWithNoStatistics")
            .Descendants(Ns + "ColumnReference")
            .Select(c => string.Join('.', new[] { (string?)c.Attribute("Table"), (string?)c.Attribute("Column") }
                .Where(p => !string.IsNullOrEmpty(p))))
            .Distinct()
            .ToList();

        return new PlanWarnings
        {
            SeekPreventingConversions = conversions,
            NoJoinPredicate = noJoinPredicate,
            ScalarUdfs = udfs,
            ColumnsWithNoStatistics = columns,
        };
    }
}
