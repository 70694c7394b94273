/*
 * Turns a sequence of assets into export files or clipboard text. CSV and JSON share the same ten
 * fields and the same local-time formatting through FormatTime. The credit list is a plain-text
 * summary, and file copying runs on the thread pool. Each method writes its whole output in one go
 * and overwrites an existing target.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MaterialManager.Models;

namespace MaterialManager.Services;

/// <summary>アセット一覧のエクスポート（CSV・JSON・制作者情報一覧・ファイルコピー・パスのコピー）。</summary>
public class ExportService
{
    /// <summary>
    /// The column order must match the fields array built for each asset below.
    /// </summary>
    private static readonly string[] CsvHeader =
        ["FileName", "FilePath", "AssetType", "FileSize", "ModifiedAt", "Tags", "Author", "Copyright", "CreditRequired", "Note"];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // 日本語などをエスケープせずそのまま書く
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>CSV（UTF-8 BOM 付き）で書き出す。カンマ・引用符・改行を含む項目は引用符で囲む。</summary>
    public async Task ExportToCsvAsync(IEnumerable<Asset> assets, string path)
    {
        // Example: a"b becomes "a""b" inside quotes, and x,y becomes "x,y"; plain text stays
        // unquoted, and null is written as an empty field.
        static string Quote(string? value)
        {
            value ??= string.Empty;
            return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
        }

        var sb = new StringBuilder();
        // Rows end with CRLF on every platform.
        sb.Append(string.Join(",", CsvHeader)).Append("\r\n");
        foreach (var a in assets)
        {
            // Tag names are joined with "; " into one field, which is quoted only if a name
            // contains a comma, a quote or a line break. CreditRequired is written as True or
            // False.
            string?[] fields =
            [
                a.FileName, a.FilePath, a.AssetType.ToString(), a.FileSize.ToString(), FormatTime(a.ModifiedAt),
                string.Join("; ", a.Tags.Select(t => t.Name)), a.Author, a.Copyright, a.CreditRequired.ToString(), a.Note
            ];
            // ModifiedAt goes through FormatTime, which treats the stored value as UTC whatever
            // its Kind and prints local time; for example, 00:00 UTC prints as 09:00:00 on a UTC+9
            // machine, and the day can change too.
            sb.Append(string.Join(",", fields.Select(Quote))).Append("\r\n");
        }
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>CSV と同じ項目を JSON 配列で書き出す。</summary>
    public async Task ExportToJsonAsync(IEnumerable<Asset> assets, string path)
    {
        // The anonymous type's member names become the JSON keys. Unlike in the CSV, FileSize and
        // CreditRequired stay a number and a boolean here.
        var items = assets.Select(a => new
        {
            a.FileName,
            a.FilePath,
            AssetType = a.AssetType.ToString(),
            a.FileSize,
            ModifiedAt = FormatTime(a.ModifiedAt),
            Tags = a.Tags.Select(t => t.Name).ToList(),
            a.Author,
            a.Copyright,
            a.CreditRequired,
            a.Note
        });
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(items, JsonOptions));
    }

    /// <summary>
    /// プロジェクト名を見出しに、各素材の作者・著作権を一覧にしたテキストを書き出す。
    /// クレジット表記が必要な素材には印を付け、作者も著作権も無い素材は載せない。
    /// </summary>
    public async Task ExportCreditListAsync(IEnumerable<Asset> assets, string projectName, string path)
    {
        var sb = new StringBuilder();
        // Trim removes the leading space when projectName is empty, leaving only the heading text.
        sb.AppendLine($"{projectName} 制作者情報一覧".Trim());
        sb.AppendLine();
        foreach (var a in assets.Where(a => !string.IsNullOrWhiteSpace(a.Author) || !string.IsNullOrWhiteSpace(a.Copyright)))
        {
            sb.AppendLine(a.CreditRequired ? $"★ {a.FileName}（クレジット表記必須）" : $"・{a.FileName}");
            if (!string.IsNullOrWhiteSpace(a.Author)) sb.AppendLine($"    作者: {a.Author}");
            if (!string.IsNullOrWhiteSpace(a.Copyright)) sb.AppendLine($"    著作権: {a.Copyright}");
        }
        // No encoding is given, so the file is UTF-8 without a byte order mark, unlike the CSV.
        await File.WriteAllTextAsync(path, sb.ToString());
    }

    /// <summary>存在するファイルを同じ名前でフォルダへコピーする（同名は上書き）。無いファイルは飛ばす。</summary>
    public Task CopyFilesAsync(IEnumerable<Asset> assets, string folder)
    {
        // The paths are read on the calling thread before Task.Run, so the background work never
        // touches the asset objects.
        var paths = assets.Select(a => a.FilePath).ToList();
        return Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            // Files with the same name from different folders overwrite each other, and the later
            // one in the list wins.
            foreach (var source in paths.Where(File.Exists))
                File.Copy(source, Path.Combine(folder, Path.GetFileName(source)), overwrite: true);
        });
    }

    /// <summary>パスを1行に1つずつクリップボードへコピーする。</summary>
    public void CopyPathsToClipboard(IEnumerable<Asset> assets) =>
        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, assets.Select(a => a.FilePath)));

    /// <summary>DB の UTC 時刻をローカル時刻の文字列にする。</summary>
    private static string FormatTime(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
