// Stand-in for SQL Server: the errors the T-SQL engine raises, with SQL Server's numbers and wording.
namespace SqlServerStandIn.Engine;

/// <summary>How far an error reaches: the statement alone, or the rest of the batch too.</summary>
internal enum ErrorScope { Statement, Batch }

/// <summary>A T-SQL run-time or compile error. The session turns it into a <see cref="SqlMessage"/>.</summary>
internal sealed class SqlError(int number, byte severity, string message, ErrorScope scope = ErrorScope.Statement, byte state = 1)
    : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
    public byte State { get; } = state;
    public ErrorScope Scope { get; } = scope;

    /// <summary>The line of the statement that raised it, filled in by the executor.</summary>
    public int LineNumber { get; set; }

    public static SqlError InvalidObject(string name) => new(208, 16, $"Invalid object name '{name}'.", ErrorScope.Batch);
    public static SqlError InvalidColumn(string name) => new(207, 16, $"Invalid column name '{name}'.", ErrorScope.Batch);
    public static SqlError AmbiguousColumn(string name) => new(209, 16, $"Ambiguous column name '{name}'.", ErrorScope.Batch);
    public static SqlError MustDeclare(string name) => new(137, 15, $"Must declare the scalar variable \"{name}\".", ErrorScope.Batch, 2);
    public static SqlError MustDeclareTable(string name) => new(1087, 15, $"Must declare the table variable \"{name}\".", ErrorScope.Batch, 2);
    public static SqlError Syntax(string near) => new(102, 15, $"Incorrect syntax near '{near}'.", ErrorScope.Batch);
    public static SqlError SyntaxKeyword(string keyword) => new(156, 15, $"Incorrect syntax near the keyword '{keyword}'.", ErrorScope.Batch);
    public static SqlError ObjectExists(string name) => new(2714, 16, $"There is already an object named '{name}' in the database.", ErrorScope.Statement, 6);
    public static SqlError DivideByZero() => new(8134, 16, "Divide by zero error encountered.");
    public static SqlError Truncation() => new(8152, 16, "String or binary data would be truncated.", ErrorScope.Statement, 30);
    public static SqlError Overflow(string typeName) => new(8115, 16, $"Arithmetic overflow error converting expression to data type {typeName}.");
    public static SqlError NumericOverflow(string from, string to) => new(8115, 16, $"Arithmetic overflow error converting {from} to data type {to}.");
    public static SqlError ConversionFailed(string fromType, string value, string toType) =>
        new(245, 16, $"Conversion failed when converting the {fromType} value '{value}' to data type {toType}.", ErrorScope.Batch);
    public static SqlError ConvertError(string fromType, string toType) => new(8114, 16, $"Error converting data type {fromType} to {toType}.", ErrorScope.Batch);
    public static SqlError DateConversion() => new(241, 16, "Conversion failed when converting date and/or time from character string.", ErrorScope.Batch);
    public static SqlError ExplicitConversion(string fromType, string toType) =>
        new(529, 16, $"Explicit conversion from data type {fromType} to {toType} is not allowed.", ErrorScope.Batch, 2);
    public static SqlError ImplicitConversion(string fromType, string toType) =>
        new(257, 16, $"Implicit conversion from data type {fromType} to {toType} is not allowed. Use the CONVERT function to run this query.", ErrorScope.Batch, 3);
    public static SqlError UnknownProcedure(string name) => new(2812, 16, $"Could not find stored procedure '{name}'.", ErrorScope.Statement, 62);
    public static SqlError UnknownFunction(string name) =>
        new(195, 15, $"'{name}' is not a recognized built-in function name.", ErrorScope.Batch, 10);
    public static SqlError NotSupported(string what) => new(40517, 16, $"Keyword or statement option '{what}' is not supported in this version of SQL Server.", ErrorScope.Batch);
}
