using Microsoft.Data.Sqlite;

namespace RenriLor.WorkRest.Infrastructure;

internal static class SqliteDatabase
{
    /// <summary>
    /// Lazy runs SetProvider once per process, selecting the Windows system SQLite library, however
    /// many threads open connections.
    /// </summary>
    private static readonly Lazy<bool> Provider = new(() =>
    {
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_winsqlite3());
        return true;
    });

    /// <summary>
    /// Forces the provider setup without opening a connection.
    /// </summary>
    public static void EnsureProvider() { _ = Provider.Value; }

    public static async Task<SqliteConnection> OpenAsync(string path)
    {
        _ = Provider.Value;
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path
        }.ToString());
        try
        {
            await c.OpenAsync();
            await using var cmd = c.CreateCommand();
            // These run before the transaction starts because SQLite ignores foreign_keys changes
            // inside a transaction; busy_timeout makes a locked database wait up to 5000 ms
            // instead of failing at once.
            cmd.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
            await cmd.ExecuteNonQueryAsync();
            // All migration steps share this transaction, so a failure part way leaves
            // user_version and the tables as they were.
            await using var tx = c.BeginTransaction();
            cmd.Transaction = tx;
            cmd.CommandText = "PRAGMA user_version";
            var version = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            if (version > BackupService.MaxSchema)
                throw new NotSupportedException(
                    "Database was created by a newer application. Update this application.");
            // A fresh database gets the version 2 tables directly, and the later blocks still run
            // because they test the original version. For example, version 0 runs every block,
            // while version 4 runs only the steps for 5, 6 and 7.
            if (version == 0)
            {
                cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS Crew(Id TEXT PRIMARY KEY,VesselId TEXT NOT NULL,Name TEXT NOT NULL,Rank TEXT NOT NULL);
                    CREATE TABLE DailyLog(
                      CrewId TEXT NOT NULL REFERENCES Crew(Id),
                      Day TEXT NOT NULL,
                      UtcOffsetMinutes INTEGER NOT NULL CHECK(UtcOffsetMinutes BETWEEN -840 AND 840),
                      Slots TEXT NOT NULL CHECK(length(Slots)=48),
                      Comment TEXT NOT NULL,
                      Revision INTEGER NOT NULL CHECK(Revision>0),
                      PRIMARY KEY(CrewId,Day));
                    PRAGMA user_version=2;
                    """;
                await cmd.ExecuteNonQueryAsync();
            }
            else if (version == 1)
            {
                // Version 1 only has its marker raised to 2, and no table is changed.
                cmd.CommandText = "PRAGMA user_version=2";
                await cmd.ExecuteNonQueryAsync();
            }
            if (version < 3)
            {
                cmd.CommandText = """
                    CREATE TABLE CrewSchedule(
                     CrewId TEXT NOT NULL REFERENCES Crew(Id),EffectiveFrom TEXT NOT NULL,
                     Sea TEXT NOT NULL,Port TEXT NOT NULL,Anchor TEXT NOT NULL,
                     SameAtAllPositions INTEGER NOT NULL,Watchkeeper INTEGER NOT NULL,
                     Joined TEXT NULL,LeftDate TEXT NULL,Revision INTEGER NOT NULL,
                     PRIMARY KEY(CrewId,EffectiveFrom));
                    CREATE TABLE VesselState(
                     EffectiveLocal TEXT PRIMARY KEY,Position INTEGER NOT NULL,
                     UtcOffsetMinutes INTEGER NOT NULL,Revision INTEGER NOT NULL);
                    PRAGMA user_version=3;
                    """;
                await cmd.ExecuteNonQueryAsync();
            }
            if (version < 4)
            {
                // Rewrites stored slot characters W to X, R to . and U to ?, in that order, in
                // every existing DailyLog row.
                cmd.CommandText = """
                    UPDATE DailyLog SET Slots=replace(replace(replace(Slots,'W','X'),'R','.'),'U','?');
                    PRAGMA user_version=4;
                    """;
                await cmd.ExecuteNonQueryAsync();
            }
            if (version < 5)
            {
                cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS ComplianceAck(
                     CrewId TEXT NOT NULL REFERENCES Crew(Id),Day TEXT NOT NULL,
                     Note TEXT NOT NULL CHECK(length(Note) BETWEEN 1 AND 500),AckDate TEXT NOT NULL,
                     PRIMARY KEY(CrewId,Day));
                    PRAGMA user_version=5;
                    """;
                await cmd.ExecuteNonQueryAsync();
            }
            if (version < 6)
            {
                cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS WorkEvent(
                     Id TEXT PRIMARY KEY,Code TEXT NOT NULL CHECK(Code IN ('M','D','B','X')),
                     FromLocal TEXT NOT NULL,ToLocal TEXT NOT NULL,CrewIds TEXT NOT NULL,Note TEXT NOT NULL);
                    PRAGMA user_version=6;
                    """;
                await cmd.ExecuteNonQueryAsync();
            }
            if (version < 7)
            {
                cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS PriorRest(
                     CrewId TEXT NOT NULL REFERENCES Crew(Id),Day TEXT NOT NULL,
                     RestHours REAL NOT NULL CHECK(RestHours BETWEEN 0 AND 24),PRIMARY KEY(CrewId,Day));
                    PRAGMA user_version=7;
                    """;
                await cmd.ExecuteNonQueryAsync();
            }
            tx.Commit();
            return c;
        }
        catch
        {
            // The transaction was already rolled back on leaving the try block; disposing here
            // keeps the half-opened connection from reaching the caller.
            await c.DisposeAsync();
            throw;
        }
    }
}
