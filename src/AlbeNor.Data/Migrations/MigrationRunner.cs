using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AlbeNor.Data.Migrations;

/// <summary>The database was written by a newer build; it is left untouched.</summary>
public sealed class DatabaseTooNewException(int found, int supported)
    : Exception($"This data was saved by a newer version of AlbeNor (data format v{found}; this version reads up to v{supported}).")
{
    public int FoundVersion { get; } = found;
    public int SupportedVersion { get; } = supported;
}

/// <summary>
/// Brings a database up to the latest schema, one version a transaction, each recorded in
/// SchemaMigrations. A destructive step runs only after a safety copy of the file.
/// </summary>
public static class MigrationRunner
{
    private static readonly (int Version, string Sql, bool Destructive)[] Steps =
    {
        (1, Schema.V1, false),
        (2, Schema.V2, true),
    };

    public static int LatestVersion => Steps[^1].Version;

    /// <summary>Returns the version the database now has.</summary>
    public static int Migrate(string databasePath, string safetyDirectory)
    {
        int current;
        using (var connection = AlbeNorDatabase.Open(databasePath))
        {
            current = CurrentVersion(connection);
            if (current > LatestVersion) throw new DatabaseTooNewException(current, LatestVersion);
        }

        foreach (var (version, sql, destructive) in Steps.Where(step => step.Version > current))
        {
            if (destructive && current > 0)
            {
                Directory.CreateDirectory(safetyDirectory);
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                File.Copy(databasePath, Path.Combine(safetyDirectory, $"albenor-before-v{version}-{stamp}.db"), overwrite: true);
            }

            using var connection = AlbeNorDatabase.Open(databasePath);
            using var tx = connection.BeginTransaction();
            Execute(connection, tx, "CREATE TABLE IF NOT EXISTS SchemaMigrations(Version INTEGER PRIMARY KEY, AppliedUtc TEXT NOT NULL);");
            Execute(connection, tx, sql);
            using (var record = connection.CreateCommand())
            {
                record.Transaction = tx;
                record.CommandText = "INSERT INTO SchemaMigrations(Version, AppliedUtc) VALUES ($v, $t);";
                record.Parameters.AddWithValue("$v", version);
                record.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                record.ExecuteNonQuery();
            }
            tx.Commit();
            current = version;
        }

        return current;
    }

    private static int CurrentVersion(SqliteConnection connection)
    {
        using var exists = connection.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaMigrations';";
        if (Convert.ToInt32(exists.ExecuteScalar()) == 0) return 0;
        using var max = connection.CreateCommand();
        max.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaMigrations;";
        return Convert.ToInt32(max.ExecuteScalar());
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
