namespace OblaLin.Core.Instances;

/// <summary>
/// SQL Server-generation efter hovedversionsnummeret. Unknown hvis den ikke kan bestemmes.  <br/>
/// </summary>
public enum SqlServerRelease
{
    Unknown = 0,
    SqlServer2000 = 2000,
    SqlServer2005 = 2005,
    SqlServer2008 = 2008,
    /// <summary>
    /// 2009 stands for 2008 R2, keeping the order after 2008.
    /// </summary>
    SqlServer2008R2 = 2009,
    SqlServer2012 = 2012,
    SqlServer2014 = 2014,
    SqlServer2016 = 2016,
    SqlServer2017 = 2017,
    SqlServer2019 = 2019,
    SqlServer2022 = 2022,
    SqlServer2025 = 2025,
    /// <summary>Azure SQL Managed Instance.</summary>
    AzureSqlManagedInstance = 9000,
}
