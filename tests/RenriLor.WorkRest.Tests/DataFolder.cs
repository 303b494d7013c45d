using Microsoft.Data.Sqlite;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.Tests;

/// <summary>A temporary data folder, as DemoMode.DataDirectory gives the program, removed afterwards.</summary>
public sealed class DataFolder : IDisposable
{
    public static readonly DateOnly Today = new(2026, 3, 20);
    public string Path { get; } = Directory.CreateTempSubdirectory("renrilor-test-").FullName;
    public string Db => System.IO.Path.Combine(Path, "workrest.db");
    public VesselSettingsStore Settings => new(System.IO.Path.Combine(Path, "settings.json"));

    public static async Task<DataFolder> SeededAsync(DateOnly? today = null)
    {
        var folder = new DataFolder();
        Assert.True(await DemoSeeder.SeedIfEmptyAsync(folder.Path, today ?? Today));
        return folder;
    }

    /// <summary>Runs SQL on a database file directly; the repositories' first open sets the SQLite provider.</summary>
    public async Task<object?> SqlAsync(string file, string sql)
    {
        await new SqliteCrewRepository(System.IO.Path.Combine(Path, "provider.db")).ListAsync();
        await using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return await cmd.ExecuteScalarAsync();
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
