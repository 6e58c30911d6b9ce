using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Persistence.Context;

/// <summary>
/// Used only when the context runs on PostgreSQL (the stand-in for SQL Server): rewrites the
/// SQL-Server-only bits of the configurations so the schema can be made from the model
/// (EnsureCreated). SQL Server's model is left as it is.
/// </summary>
internal static class PostgreSqlModelAdjustments
{
    private static readonly Regex SqlServerTypes = new(
        @"^\s*(nvarchar|varchar|nchar|char|ntext|text|datetime2|datetime|smalldatetime|datetimeoffset|bit|uniqueidentifier|varbinary|image|money|smallmoney|tinyint|rowversion|timestamp)\b",
        RegexOptions.IgnoreCase);

    public static void Apply(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // Let Npgsql pick its own type (text / varchar(n) / timestamptz / boolean / uuid ...).
                var columnType = property.GetColumnType();
                if (columnType is not null && SqlServerTypes.IsMatch(columnType))
                    property.SetColumnType(null);

                var defaultSql = property.GetDefaultValueSql();
                if (defaultSql is not null)
                    property.SetDefaultValueSql(DefaultSql(defaultSql, property.ClrType));

                // Nothing fills a SQL Server rowversion on PostgreSQL: a plain column, no concurrency check.
                if (property.IsConcurrencyToken && property.ClrType == typeof(byte[]))
                {
                    property.IsConcurrencyToken = false;
                    property.ValueGenerated = Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never;
                }
            }

            foreach (var index in entityType.GetIndexes())
            {
                var filter = index.GetFilter();
                if (filter is null) continue;
                filter = Regex.Replace(filter, @"\[(\w+)\]", "\"$1\"");
                // [Flag] = 0 / 1 on a bit column reads false / true on a boolean one.
                filter = Regex.Replace(filter, "\"(\\w+)\"\\s*(=|<>|!=)\\s*([01])\\b", m =>
                {
                    var column = entityType.GetProperties().FirstOrDefault(p => p.GetColumnName() == m.Groups[1].Value);
                    var isBool = column is not null && (Nullable.GetUnderlyingType(column.ClrType) ?? column.ClrType) == typeof(bool);
                    return isBool ? $"\"{m.Groups[1].Value}\" {m.Groups[2].Value} {(m.Groups[3].Value == "1" ? "true" : "false")}" : m.Value;
                });
                index.SetFilter(filter);
            }
        }
    }

    private static string? DefaultSql(string sql, Type clrType)
    {
        var s = sql.Trim().Trim('(', ')').Trim();
        if (Regex.IsMatch(sql, @"\b(getutcdate|getdate|sysutcdatetime|sysdatetime|sysdatetimeoffset)\s*\(", RegexOptions.IgnoreCase))
            return "CURRENT_TIMESTAMP";
        if (Regex.IsMatch(sql, @"\b(newid|newsequentialid)\s*\(", RegexOptions.IgnoreCase))
            return "gen_random_uuid()";
        var type = Nullable.GetUnderlyingType(clrType) ?? clrType;
        if (type == typeof(bool) && (s is "0" or "1" || Regex.IsMatch(s, @"^CAST\s*\(\s*[01]\s+AS\s+bit\s*\)$", RegexOptions.IgnoreCase)))
            return s.Contains('1') ? "true" : "false";
        // N'...' is accepted by PostgreSQL as well.
        return sql;
    }
}
