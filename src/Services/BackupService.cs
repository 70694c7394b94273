/*
 * Backs up the library as a zip holding a consistent copy of the SQLite database and, if present,
 * the settings JSON, and restores it from such a zip. Backup snapshots the live database through
 * SQLite's backup API into a temp file before zipping it. Restore first checks the zip, then
 * releases pooled connections, removes stale WAL and SHM files and extracts over the originals.
 * Both operations run on the thread pool via Task.Run.
 */
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace MaterialManager.Services;

/// <summary>ライブラリのデータベースと設定ファイルを zip にバックアップ・復元する。</summary>
public static class BackupService
{
    private const string DbEntryName = "materials.db";
    private const string SettingsEntryName = "settings.json";

    /// <summary>
    /// Same folder as SettingsService.SettingsPath, under the roaming application data folder.
    /// </summary>
    private static string DbPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MaterialManager", "materials.db");

    /// <summary>データベースと（あれば）設定ファイルを zip に書き出す。</summary>
    public static Task BackupAsync(string zipPath) => Task.Run(() =>
    {
        if (!File.Exists(DbPath))
            throw new FileNotFoundException("ライブラリのデータベースが見つかりません。", DbPath);

        // DB は WAL モードで開いたままのことがあるため、ファイルを直接コピーせず
        // SQLite のバックアップ API で一時ファイルへ書き出す（WAL 内の変更も含まれる）
        var tempDb = Path.GetTempFileName();
        try
        {
            // With Pooling=False, both files are released when the using block ends, so the temp
            // file can then be zipped and deleted.
            using (var source = new SqliteConnection($"Data Source={DbPath};Mode=ReadOnly;Pooling=False"))
            using (var target = new SqliteConnection($"Data Source={tempDb};Pooling=False"))
            {
                source.Open();
                source.BackupDatabase(target);
            }

            // FileMode.Create overwrites an existing zip. Disposing the archive also disposes the
            // FileStream and writes the zip's central directory.
            using var zip = new ZipArchive(new FileStream(zipPath, FileMode.Create), ZipArchiveMode.Create);
            zip.CreateEntryFromFile(tempDb, DbEntryName);
            if (File.Exists(SettingsService.SettingsPath))
            {
                // FileShare.ReadWrite lets the settings file be read even while another handle has
                // it open for writing.
                using var settings = new FileStream(SettingsService.SettingsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var entry = zip.CreateEntry(SettingsEntryName).Open();
                settings.CopyTo(entry);
            }
        }
        finally
        {
            // Runs even when the snapshot or the zip step throws, so no temp database is left
            // behind.
            File.Delete(tempDb);
        }
    });

    /// <summary>
    /// zip からデータベースと設定ファイルを元の場所へ戻す。
    /// データベースが入っていない zip は何も変更せずに拒否する。
    /// </summary>
    public static Task RestoreAsync(string zipPath) => Task.Run(() =>
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var dbEntry = zip.GetEntry(DbEntryName)
            ?? throw new InvalidDataException("バックアップファイルにライブラリのデータベース（materials.db）が含まれていません。");

        // プールされた接続を閉じてから DB ファイルを置き換える。古い WAL/SHM が残ると復元した DB に適用されるため消す
        SqliteConnection.ClearAllPools();
        // The folder has to exist before the deletes below, because File.Delete throws on a
        // missing directory but not on a missing file. That makes these deletes harmless when no
        // WAL or SHM file is present.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        File.Delete(DbPath + "-wal");
        File.Delete(DbPath + "-shm");
        dbEntry.ExtractToFile(DbPath, overwrite: true);

        // The settings entry is optional; without it the current settings file is left as it is.
        if (zip.GetEntry(SettingsEntryName) is { } settingsEntry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsService.SettingsPath)!);
            settingsEntry.ExtractToFile(SettingsService.SettingsPath, overwrite: true);
        }
    });
}
