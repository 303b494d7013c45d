using System.IO.Compression;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.Tests;

public class BackupServiceTests
{
    [Fact]
    public async Task A_backup_holds_the_data_and_restores_it_after_a_safety_copy()
    {
        using var folder = await DataFolder.SeededAsync();
        var backup = new BackupService(folder.Path);
        var zip = Path.Combine(folder.Path, "yedek.zip");
        await backup.CreateAsync(zip);
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(["settings.json", "workrest.db", "yedek.txt"], archive.Entries.Select(e => e.FullName).Order());
        Assert.Equal(3, await BackupService.ValidateAsync(zip));

        var crew = await new SqliteCrewRepository(folder.Db).ListAsync();
        await CrewDeletion.DeleteAsync(folder.Db, crew[0].Id);
        folder.Settings.Save(new VesselSettings(Vessel: "BAŞKA"));

        var safety = await backup.RestoreAsync(zip);
        Assert.Equal(2, await BackupService.ValidateAsync(safety));
        Assert.Equal(3, (await new SqliteCrewRepository(folder.Db).ListAsync()).Count);
        Assert.Equal("M/V DEMO", folder.Settings.Load().Vessel);
    }

    [Fact]
    public async Task Validate_refuses_what_is_not_a_whole_current_backup()
    {
        using var folder = new DataFolder();
        async Task<string> Zip(string name, byte[] db)
        {
            var path = Path.Combine(folder.Path, name);
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            await using (var s = archive.CreateEntry(BackupService.DbName).Open()) s.Write(db);
            return path;
        }
        var empty = Path.Combine(folder.Path, "bos.zip");
        using (ZipFile.Open(empty, ZipArchiveMode.Create)) { }
        var noDb = await Assert.ThrowsAsync<InvalidDataException>(() => BackupService.ValidateAsync(empty));
        Assert.Contains("veritabanı yok", noDb.Message);

        var damaged = await Assert.ThrowsAsync<InvalidDataException>(async () =>
            await BackupService.ValidateAsync(await Zip("bozuk.zip", new byte[4096])));
        Assert.Contains("Yedekteki veritabanı", damaged.Message);

        var newer = Path.Combine(folder.Path, "newer.db");
        await folder.SqlAsync(newer, "CREATE TABLE Crew(Id TEXT); PRAGMA user_version=8;");
        var version = await Assert.ThrowsAsync<InvalidDataException>(async () =>
            await BackupService.ValidateAsync(await Zip("yeni.zip", await File.ReadAllBytesAsync(newer))));
        Assert.Contains("daha yeni", version.Message);
    }

    [Fact]
    public async Task AutoBackup_takes_one_a_day_and_keeps_fourteen()
    {
        using var folder = new DataFolder();
        var backup = new BackupService(folder.Path);
        Assert.False(await backup.AutoBackupAsync(DateTime.Now));        // no database yet
        await RepositoryTests.AddCrewAsync(folder);
        Directory.CreateDirectory(backup.AutoDirectory);
        for (var i = 1; i <= 14; i++)
        {
            var old = Path.Combine(backup.AutoDirectory, $"otomatik-202601{i:00}-080000.zip");
            await File.WriteAllTextAsync(old, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-30 + i));
        }
        var geriYukleme = Path.Combine(backup.AutoDirectory, "geri-yukleme-oncesi-20250101-000000.zip");
        await File.WriteAllTextAsync(geriYukleme, "");

        var now = DateTime.Now;
        Assert.True(await backup.AutoBackupAsync(now));
        Assert.False(await backup.AutoBackupAsync(now.AddHours(2)));
        var kept = Directory.GetFiles(backup.AutoDirectory, "otomatik-*.zip").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(14, kept.Count);
        Assert.Equal("otomatik-20260102-080000.zip", kept[0]);
        Assert.True(File.Exists(geriYukleme));
        Assert.Equal(1, await BackupService.ValidateAsync(Path.Combine(backup.AutoDirectory, $"otomatik-{now:yyyyMMdd-HHmmss}.zip")));
    }
}

public class StoreTests
{
    [Fact]
    public void Vessel_settings_round_trip_and_fall_back_on_a_damaged_file()
    {
        using var folder = new DataFolder();
        var store = folder.Settings;
        Assert.Equal(new VesselSettings(), store.Load());
        var settings = new VesselSettings("M/V ADA", "TR", Language: "en", Scale: 1.25, DemoSeeded: true);
        store.Save(settings);
        Assert.Equal(settings, store.Load());
        File.WriteAllText(Path.Combine(folder.Path, "settings.json"), "{ bozuk");
        Assert.Equal(new VesselSettings(), store.Load());
    }

    [Fact]
    public void Form_profiles_round_trip_and_an_invalid_one_is_not_written()
    {
        using var folder = new DataFolder();
        var path = Path.Combine(folder.Path, "profil.json");
        var profile = new FormProfile("p1", "Gemi formu", "ABC", [new GridProfile("Sheet1", 10, 31, 3, GridGranularity.Hour, 2)],
            [new SymbolRule("X", 'X', "Work")], '.', true, "/", new FormHeader(CrewNameCell: "C2"));
        FormProfileStore.Save(path, profile);
        Assert.Contains("\"Hour\"", File.ReadAllText(path));
        var loaded = FormProfileStore.Load(path);
        Assert.Equal((profile.Header, profile.Grids[0], profile.Symbols[0]), (loaded.Header, loaded.Grids[0], loaded.Symbols[0]));

        var other = Path.Combine(folder.Path, "gecersiz.json");
        Assert.Throws<ArgumentException>(() => FormProfileStore.Save(other, profile with { Symbols = [new SymbolRule("X", 'Q', "?")] }));
        Assert.False(File.Exists(other));
    }
}

public class MigrationTests
{
    [Fact]
    public async Task A_version_1_database_opens_as_version_7_with_the_new_slot_codes()
    {
        using var folder = new DataFolder();
        var crew = Guid.NewGuid();
        await folder.SqlAsync(folder.Db, $"""
            CREATE TABLE Crew(Id TEXT PRIMARY KEY,VesselId TEXT NOT NULL,Name TEXT NOT NULL,Rank TEXT NOT NULL);
            CREATE TABLE DailyLog(CrewId TEXT NOT NULL REFERENCES Crew(Id),Day TEXT NOT NULL,UtcOffsetMinutes INTEGER NOT NULL,
              Slots TEXT NOT NULL,Comment TEXT NOT NULL,Revision INTEGER NOT NULL,PRIMARY KEY(CrewId,Day));
            INSERT INTO Crew VALUES('{crew}','{Guid.NewGuid()}','Eski','OILER');
            INSERT INTO DailyLog VALUES('{crew}','2026-03-01',180,'{new string('W', 16)}{new string('R', 16)}{new string('U', 16)}','',1);
            PRAGMA user_version=1;
            """);

        var log = await new SqliteDailyLogRepository(folder.Db).GetAsync(crew, new DateOnly(2026, 3, 1));
        Assert.Equal(new string('X', 16) + new string('.', 16) + new string('?', 16), log!.Slots);
        Assert.Equal(7L, await folder.SqlAsync(folder.Db, "PRAGMA user_version"));
        Assert.Empty(await new SqlitePriorRestRepository(folder.Db).ListAsync());
    }
}
