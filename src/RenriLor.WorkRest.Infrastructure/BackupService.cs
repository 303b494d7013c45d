using System.Globalization;
using System.IO.Compression;
using RenriLor.WorkRest.Core;
using Microsoft.Data.Sqlite;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// Yerel yedek alma / geri yükleme.
///
/// Yedek bir .zip; içinde veritabanı + ayarlar + sertifika şablonu bulunur.
/// Veritabanı kopyası VACUUM INTO ile alınır (WAL olsa da tek, tutarlı bir dosya çıkar);
/// yeni zip ilk önce .tmp dosyasına yazılır, bütün olur olmaz yerine konur (yarım zip kalmaz).
/// </summary>
public sealed class BackupService
{
    private readonly string dataDirectory;
    public const string DbName = "workrest.db";
    private const string SettingsName = "settings.json";
    private const string TemplateName = "ENG-06-02-sablon.xlsx";
    public const int MaxSchema = 7;

    public BackupService(string dataDirectory) => this.dataDirectory = dataDirectory;

    private string Db => Path.Combine(dataDirectory, DbName);

    /// <summary>Otomatik yedeklerin alındığı klasör — veri klasörünün altında (Yedekler).</summary>
    public string AutoDirectory => Path.Combine(dataDirectory, "Yedekler");

    /// <summary>Yedek zip'i (veritabanı + ayarlar + şablon) üretir.</summary>
    public async Task CreateAsync(string zipPath)
    {
        var temp = Path.Combine(Path.GetTempPath(), "renrilor-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // 1) Tutarlı veritabanı kopyası — WAL'daki bekleyen satırlar da kopyaya girer.
            if (File.Exists(Db))
            {
                await using var con = await SqliteDatabase.OpenAsync(Db);
                await using var cmd = con.CreateCommand();
                // VACUUM INTO writes one self-contained file that includes rows still in the WAL;
                // the fresh GUID name keeps the target path unused.
                cmd.CommandText = "VACUUM INTO $path";
                cmd.Parameters.AddWithValue("$path", temp);
                await cmd.ExecuteNonQueryAsync();
            }

            // 2) Geçici isimle yaz, olunca yer değiştir.
            var tmp = zipPath + ".tmp";
            // A leftover .tmp from an earlier failed run would make Create mode fail, so it is
            // removed first.
            if (File.Exists(tmp)) File.Delete(tmp);
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                // Without a database the zip holds only settings and template, and ValidateAsync
                // rejects such a zip.
                if (File.Exists(temp)) zip.CreateEntryFromFile(temp, DbName);
                foreach (var name in new[] { SettingsName, TemplateName })
                {
                    var path = Path.Combine(dataDirectory, name);
                    if (File.Exists(path)) zip.CreateEntryFromFile(path, name);
                }
                var note = zip.CreateEntry("yedek.txt");
                using var w = new StreamWriter(note.Open());
                w.WriteLine("RenriLor Work & Rest yedeği");
                w.WriteLine("Tarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
            }
            // The zip is complete before this move, so a failed run never leaves a half-written
            // backup at zipPath.
            File.Move(tmp, zipPath, true);
        }
        finally
        {
            // The temporary copy is removed even when writing the zip fails.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Bir yedeği doğrular (veritabanı var mı, okunuyor mu, bütün mü, en yeni
    /// şema mı?) ve içindeki mürettebat sayısını döndürür.</summary>
    public static async Task<int> ValidateAsync(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.GetEntry(DbName)
            ?? throw new InvalidDataException(Lang.T(
                "Bu dosya bir RenriLor yedeği değil (içinde veritabanı yok).",
                "This file is not an RenriLor backup (it has no database)."));

        var temp = Path.Combine(Path.GetTempPath(), "renrilor-check-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            entry.ExtractToFile(temp);
            // With pooling off, closing the connection frees the temp file so it can be deleted
            // below.
            var csb = new SqliteConnectionStringBuilder { DataSource = temp, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            await using var con = new SqliteConnection(csb.ToString());
            SqliteDatabase.EnsureProvider();
            await con.OpenAsync();

            await using (var integ = con.CreateCommand())
            {
                integ.CommandText = "PRAGMA integrity_check";
                // integrity_check returns the single row "ok" only when the file is intact.
                if (await integ.ExecuteScalarAsync() as string != "ok")
                    throw new InvalidDataException(Lang.T("Yedekteki veritabanı bozuk.", "The database in the backup is damaged."));
            }
            await using (var ver = con.CreateCommand())
            {
                ver.CommandText = "PRAGMA user_version";
                var v = Convert.ToInt32(await ver.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
                // Older schemas pass; only a version above MaxSchema is refused.
                if (v > MaxSchema) throw new InvalidDataException(Lang.T(
                    "Bu yedek uygulamanın daha yeni bir sürümüyle alınmış. Önce uygulamayı güncelleyin.",
                    "This backup was made with a newer version. Update the app first."));
            }

            await using var cmd = con.CreateCommand();
            // A database without a Crew table throws here and is reported as unreadable.
            cmd.CommandText = "SELECT count(*) FROM Crew";
            var n = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(n, CultureInfo.InvariantCulture);
        }
        catch (SqliteException ex)
        {
            throw new InvalidDataException(Lang.T(
                "Yedekteki veritabanı okunamadı: ",
                "The database in the backup could not be read: ") + ex.Message);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Yedekten geri yükleme. Önce kontrol eder, sonra mevcut veriyi "geri
    /// yüklemeden önce" adıyla otomatik yedekler, en son değiştirir. Sonuçta uygulamanın
    /// yeniden açılması gerekir — veritabanı bağlantı havuzu eski dosyayı tutuyor, WAL/SHM
    /// eski sorguların kırıntılarını.</summary>
    public async Task<string> RestoreAsync(string zipPath)
    {
        // Nothing in the data directory changes until the backup has passed every check.
        await ValidateAsync(zipPath);                    // bozuksa dokunmadan çık
        Directory.CreateDirectory(AutoDirectory);
        var safety = Path.Combine(AutoDirectory, $"geri-yukleme-oncesi-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // The current data is backed up first, and its path is returned so the user can undo the
        // restore.
        await CreateAsync(safety);
        // Pooled connections would keep the old database open and block the replacement.
        SqliteConnection.ClearAllPools();

        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var name in new[] { DbName, SettingsName, TemplateName })
        {
            var target = Path.Combine(dataDirectory, name);
            var entry = zip.GetEntry(name);
            if (entry is null)
            {
                // yedekte olmayan ayar/şablon dosyası eski haliyle kalmasın
                if (name != DbName && File.Exists(target)) File.Delete(target);
                continue;
            }
            // Extracting beside the target and then moving means no file is left half-written.
            var tmp = target + ".restore";
            entry.ExtractToFile(tmp, true);
            File.Move(tmp, target, true);
        }
        // Old WAL, SHM and journal files belong to the replaced database and must not be applied
        // to the restored one.
        foreach (var ext in new[] { "-wal", "-shm", "-journal" })
        {
            var side = Db + ext;
            if (File.Exists(side)) File.Delete(side);
        }
        return safety;
    }

    /// <summary>En son otomatik yedeğin zamanı (veya hiç yoksa null) — açılışta uyarmak
    /// için okunur.</summary>
    public DateTime? LastAutoBackup()
    {
        if (!Directory.Exists(AutoDirectory)) return null;
        var last = Directory.GetFiles(AutoDirectory, "otomatik-*.zip").Select(File.GetLastWriteTime)
                            .DefaultIfEmpty(default).Max();
        return last == default ? null : last;
    }

    /// <summary>Son otomatik yedekten bu yana 24 saatten fazla geçtiyse yeni bir tane
    /// alır ve son 14'ü saklar. True dönerse bugün alındı demektir (ve açılışta kullanıcıya
    /// söylenir). Veritabanı yoksa yedek alınmaz.</summary>
    public async Task<bool> AutoBackupAsync(DateTime now)
    {
        if (!File.Exists(Db)) return false;
        var last = LastAutoBackup();
        // The 24-hour window is measured from the newest file's write time.
        if (last is { } l && now - l < TimeSpan.FromHours(24)) return false;

        Directory.CreateDirectory(AutoDirectory);
        await CreateAsync(Path.Combine(AutoDirectory, $"otomatik-{now:yyyyMMdd-HHmmss}.zip"));
        // Names sort by time because of the yyyyMMdd-HHmmss stamp, so the 14 newest are kept;
        // pre-restore backups are never pruned.
        foreach (var old in Directory.GetFiles(AutoDirectory, "otomatik-*.zip").OrderByDescending(f => f).Skip(14))
            File.Delete(old);
        return true;
    }
}
