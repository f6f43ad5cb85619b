using Microsoft.Data.Sqlite;

namespace AlbeNor.Data;

/// <summary>Opens the database file with foreign keys enforced.</summary>
public static class AlbeNorDatabase
{
    /// <summary>
    /// Pooling is off so no handle outlives its connection: a backup, restore or migration copy
    /// can then move the file as soon as the last connection closes.
    /// </summary>
    public static SqliteConnection Open(string databasePath, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = mode,
            Pooling = false,
            ForeignKeys = true,
            DefaultTimeout = 30,
        }.ToString());
        connection.Open();
        return connection;
    }
}

/// <summary>Turns what a person types into an FTS5 MATCH over Title and Body.</summary>
public static class FtsQuery
{
    /// <summary>
    /// Each word is quoted as a phrase with a prefix match, so operators and quotes are searched
    /// as text and never reach the FTS syntax; words without a letter or digit are dropped. Null
    /// when nothing is left to search.
    /// </summary>
    public static string? Build(string? userQuery)
    {
        var words = (userQuery ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Any(char.IsLetterOrDigit))
            .Select(word => "{Title Body} : \"" + word.Replace("\"", "\"\"") + "\"*")
            .ToList();
        return words.Count == 0 ? null : string.Join(" AND ", words);
    }
}
