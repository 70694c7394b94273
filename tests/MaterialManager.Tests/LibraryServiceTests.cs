/*
 * Exercises the library services on rows written straight into the database. It covers tags,
 * projects, plain and smart collections, the CSV, JSON, credit and copy exports, and metadata read
 * from WAV and PNG files. Results are read back through the services or a fresh context. Exported
 * files are parsed with TextFieldParser and JsonDocument, so the format itself is checked. The PNG
 * for the metadata test is assembled in memory chunk by chunk.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using MaterialManager.Models;
using Microsoft.VisualBasic.FileIO;
using MaterialManager.Services;

namespace MaterialManager.Tests;

public class LibraryServiceTests
{
    // An asset row whose file need not exist: no thumbnail, hash or metadata work.
    private static async Task<Asset> AddAsset(TestServices s, string name, Action<Asset>? setup = null)
    {
        var asset = new Asset { FilePath = Path.Combine(s.Folder, name), FileName = name, AssetType = AssetTypeEnum.Audio };
        // The callback runs before the insert, so any fields it sets are saved with the row.
        setup?.Invoke(asset);
        await using var db = s.CreateDb();
        db.Assets.Add(asset);
        await db.SaveChangesAsync();
        return asset;
    }

    [Fact]
    public async Task TagsAreEditedAssignedAndDeleted()
    {
        using var s = new TestServices();
        var tags = s.Get<TagService>();
        var asset = await AddAsset(s, "a.wav");
        var red = await tags.CreateTagAsync("赤", "#FF0000");
        var blue = await tags.CreateTagAsync("青", "#0000FF");
        await tags.UpdateTagAsync(red.Id, "red", "#EE0000");
        // Names are sorted so the check does not depend on the order in which tags come back.
        async Task<string[]> AssetTags() => (await s.Get<AssetScannerService>().GetAllAssetsAsync())
            .Single().Tags.Select(t => t.Name).Order().ToArray();

        // SetAssetTagsAsync replaces the whole set: going from red and blue to blue alone drops
        // red from the asset.
        await tags.SetAssetTagsAsync(asset.Id, [red.Id, blue.Id]);
        Assert.Equal(["red", "青"], await AssetTags());
        await tags.SetAssetTagsAsync(asset.Id, [blue.Id]);
        Assert.Equal(["青"], await AssetTags());

        // Deleting a tag also unlinks it from the asset; red, renamed and recoloured above, is the
        // only tag left.
        await tags.DeleteTagAsync(blue.Id);
        Assert.Empty(await AssetTags());
        var left = Assert.Single(await tags.GetAllTagsAsync());
        Assert.Equal(("red", "#EE0000"), (left.Name, left.Color));
    }

    private static string[] Names(IEnumerable<Asset> assets) => assets.Select(x => x.FileName).ToArray();

    [Fact]
    public async Task ProjectsKeepTheirAssetsAndUsageCounts()
    {
        using var s = new TestServices();
        var projects = s.Get<ProjectService>();
        var a = await AddAsset(s, "a.wav");
        var b = await AddAsset(s, "b.wav");
        var film = await projects.CreateProjectAsync("動画", null);
        var other = await projects.CreateProjectAsync("other", null);
        // a is added to film twice. The film lists it once, and its usage count below is 2 (film
        // and other), so a repeated add creates no second usage row.
        foreach (var (p, x) in new[] { (film, a), (film, a), (film, b), (other, a) })
            await projects.AddAssetToProjectAsync(p.Id, x.Id);
        async Task AssertUsage(Asset asset, int expected)
        {
            await using var db = s.CreateDb();
            Assert.Equal(expected, db.AssetUsages.Count(u => u.AssetId == asset.Id));
        }

        Assert.Equal(["a.wav", "b.wav"], Names(await projects.GetProjectAssetsAsync(film.Id)));
        Assert.Equal(["other", "動画"], (await projects.GetProjectsByAssetAsync(a.Id)).Select(p => p.Name));
        await AssertUsage(a, 2);

        // Removing a from film takes its usage from 2 to 1 and leaves its link to other in place.
        await projects.RemoveAssetFromProjectAsync(film.Id, a.Id);
        Assert.Equal(["b.wav"], Names(await projects.GetProjectAssetsAsync(film.Id)));
        await AssertUsage(a, 1);

        await projects.RenameProjectAsync(film.Id, "映画");
        Assert.Equal(["映画", "other"], (await projects.GetAllProjectsAsync()).Select(p => p.Name));
        // Deleting the project keeps both assets in the library but drops b's usage, its only
        // link.
        await projects.DeleteProjectAsync(film.Id);
        Assert.Equal("other", Assert.Single(await projects.GetAllProjectsAsync()).Name);
        Assert.Equal(2, (await s.Get<AssetScannerService>().GetAllAssetsAsync()).Count);
        await AssertUsage(b, 0);
    }

    [Fact]
    public async Task PlainCollectionsAddRemoveRenameAndDelete()
    {
        using var s = new TestServices();
        var collections = s.Get<CollectionService>();
        var a = await AddAsset(s, "a.wav");
        var b = await AddAsset(s, "b.wav");
        var c = await collections.CreateCollectionAsync("候補");
        // The repeated a is stored once, as the two-name list below shows.
        foreach (var x in new[] { a, a, b })
            await collections.AddAssetToCollectionAsync(c.Id, x.Id);
        Assert.Equal(["a.wav", "b.wav"], Names(await collections.GetCollectionAssetsAsync(c.Id)));

        await collections.RemoveAssetFromCollectionAsync(c.Id, a.Id);
        Assert.Equal(["b.wav"], Names(await collections.GetCollectionAssetsAsync(c.Id)));
        await collections.RenameCollectionAsync(c.Id, "採用");
        Assert.Equal("採用", Assert.Single(await collections.GetAllCollectionsAsync()).Name);

        // Deleting the collection leaves its assets in the library.
        await collections.DeleteCollectionAsync(c.Id);
        Assert.Empty(await collections.GetAllCollectionsAsync());
        Assert.Equal(2, (await s.Get<AssetScannerService>().GetAllAssetsAsync()).Count);
    }

    [Fact]
    public async Task SmartCollectionReturnsAssetsMeetingEveryCondition()
    {
        using var s = new TestServices();
        var bgm = await s.Get<TagService>().CreateTagAsync("bgm", "#000000");
        var calm = await s.Get<TagService>().CreateTagAsync("calm", "#000000");
        var extra = await s.Get<TagService>().CreateTagAsync("extra", "#000000");
        async Task Add(string name, string? note = null, AssetTypeEnum type = AssetTypeEnum.Audio, bool fav = true, params Tag[] tags)
        {
            var asset = await AddAsset(s, name, x => { x.Note = note; x.AssetType = type; x.IsFavorite = fav; });
            // Without explicit tags an asset gets both bgm and calm, the two tags the filter
            // requires.
            await s.Get<TagService>().SetAssetTagsAsync(asset.Id, (tags.Length > 0 ? tags : [bgm, calm]).Select(t => t.Id));
        }
        await Add("Forest_theme.wav");
        await Add("x.wav", note: "a FOREST walk", tags: [bgm, calm, extra]);
        await Add("forest.ttf", type: AssetTypeEnum.Font);
        await Add("forest2.wav", fav: false);
        await Add("forest3.wav", tags: [bgm]);
        await Add("river.wav", note: "川");

        // Trace: Forest_theme.wav matches by name despite its capital F, and x.wav matches by its
        // note despite carrying an extra tag. forest.ttf fails the type, forest2.wav the
        // favourites flag, forest3.wav lacks calm, and river.wav has no forest at all. So every
        // condition must hold, and text search ignores case over both name and note.
        var filter = new SmartCollectionFilter
        {
            SearchText = "forest", TypeFilter = AssetTypeEnum.Audio, FavoritesOnly = true, TagIds = [bgm.Id, calm.Id]
        };
        var smart = await s.Get<CollectionService>().CreateSmartCollectionAsync("森", filter);
        var found = await s.Get<CollectionService>().GetSmartCollectionAssetsAsync(smart.Id);
        Assert.Equal(["Forest_theme.wav", "x.wav"], Names(found).Order());
    }

    [Fact]
    public async Task ExportsWriteWhatReadsBack()
    {
        using var s = new TestServices();
        var export = s.Get<ExportService>();
        // This asset packs commas, quotes, a newline and non-ASCII text into its fields to
        // exercise CSV quoting.
        var credited = new Asset
        {
            FileName = "曲,1.wav", FilePath = "/素材/曲,1.wav", AssetType = AssetTypeEnum.Audio, FileSize = 42,
            Author = "山田 \"YAMA\" 太郎", Copyright = "© 2024, 山田", CreditRequired = true, Note = "一行目\n二行目",
            Tags = [new Tag { Name = "効果音" }, new Tag { Name = "bgm" }]
        };
        var copyrightOnly = new Asset { FileName = "copyright_only.wav", Copyright = "CC0" };
        var plain = new Asset { FileName = "plain.wav" };

        var csv = Path.Combine(s.Folder, "out.csv");
        await export.ExportToCsvAsync([credited, plain], csv);
        var rows = new List<string[]>();
        using (var parser = new TextFieldParser(csv) { Delimiters = [","], TrimWhiteSpace = false })
            while (!parser.EndOfData) rows.Add(parser.ReadFields()!);
        // Header plus two records: the quoted newline in Note must stay inside its record rather
        // than start a third.
        Assert.Equal(3, rows.Count);
        // Looks up a first-record field by header name, so the test does not fix the column order.
        string Field(string name) => rows[1][Array.IndexOf(rows[0], name)];
        // Tags are joined with a semicolon and a space, and the credit flag is written as True.
        Assert.Equal(
            [credited.FileName, credited.FilePath, "Audio", "42", "効果音; bgm", credited.Author, credited.Copyright, "True", credited.Note],
            new[] { "FileName", "FilePath", "AssetType", "FileSize", "Tags", "Author", "Copyright", "CreditRequired", "Note" }.Select(Field));

        var json = Path.Combine(s.Folder, "out.json");
        await export.ExportToJsonAsync([credited, plain], json);
        var items = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
        Assert.Equal(2, items.GetArrayLength());
        Assert.Equal(credited.Note, items[0].GetProperty("Note").GetString());
        Assert.Equal(["効果音", "bgm"], items[0].GetProperty("Tags").EnumerateArray().Select(t => t.GetString()));

        var credits = Path.Combine(s.Folder, "credits.txt");
        await export.ExportCreditListAsync([credited, copyrightOnly, plain], "映画", credits);
        var text = File.ReadAllText(credits);
        foreach (var expected in new[] { "映画", credited.FileName, credited.Author, copyrightOnly.FileName, "CC0" })
            Assert.Contains(expected, text);
        Assert.DoesNotContain(plain.FileName, text);

        var one = s.WriteWav("src/one.wav", 1);
        var two = s.WriteWav("src/sub/two.wav", 2);
        var dest = Path.Combine(s.Folder, "dest");
        // The missing source is skipped without failing the copy. two.wav from a subfolder lands
        // directly in dest, because only the top level of dest is listed.
        await export.CopyFilesAsync(
            new[] { one, Path.Combine(s.Folder, "missing.wav"), two }.Select(p => new Asset { FilePath = p }), dest);
        Assert.Equal(["one.wav", "two.wav"], Directory.GetFiles(dest).Select(f => Path.GetFileName(f)).Order());
    }

    [Fact]
    public async Task MetadataIsReadFromWavAndPngAndNullForUnreadableFiles()
    {
        using var s = new TestServices();
        var metadata = s.Get<MediaMetadataService>();
        // 11025 silent samples at 22050 Hz last 0.5 s, so the duration must be near 500 ms; the
        // file is mono.
        var wav = new Asset { FilePath = s.WriteWav("m.wav", new float[11025], 22050), AssetType = AssetTypeEnum.Audio };
        var audio = await metadata.ExtractAsync(wav);
        Assert.Equal(wav.Id, audio!.AssetId);
        Assert.Equal((22050, 1), (audio.SampleRate, audio.Channels));
        Assert.InRange(audio.Duration!.Value.TotalMilliseconds, 490, 510);

        var pngPath = Path.Combine(s.Folder, "p.png");
        File.WriteAllBytes(pngPath, Png3x2());
        var image = await metadata.ExtractAsync(new Asset { FilePath = pngPath, AssetType = AssetTypeEnum.Image });
        Assert.Equal((3, 2), (image!.Width, image.Height));

        var broken = Path.Combine(s.Folder, "broken.png");
        File.WriteAllText(broken, "not a picture");
        // A file that cannot be decoded gives null rather than an exception.
        Assert.Null(await metadata.ExtractAsync(new Asset { FilePath = broken, AssetType = AssetTypeEnum.Image }));
    }

    // A valid 3x2 8-bit greyscale PNG.
    private static byte[] Png3x2()
    {
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        // Each chunk holds its data length as a big-endian 32-bit value, then the type and data,
        // then the CRC-32 of the type and data.
        void Chunk(string type, byte[] data)
        {
            byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
            var crc = ~0u;
            foreach (var b in body)
            {
                crc ^= b;
                // Bitwise CRC-32 step. 0u - (crc & 1) is all ones when the low bit is set and zero
                // otherwise, so the reflected polynomial is XORed in only then. The ~crc written
                // below is the standard final inversion.
                for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            png.Write([.. BigEndian((uint)data.Length), .. body, .. BigEndian(~crc)]);
        }
        // IHDR holds the width and height as big-endian 32-bit values, followed by bit depth,
        // colour type and the compression, filter and interlace bytes.
        Chunk("IHDR", [0, 0, 0, 3, 0, 0, 0, 2, 8, 0, 0, 0, 0]);
        var pixels = new MemoryStream();
        // IDAT data is zlib-compressed. The stream is disposed before ToArray so its last block is
        // written, and MemoryStream.ToArray still works once the stream is closed.
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal))
            z.Write(new byte[2 * (1 + 3)]); // each row: filter byte + 3 pixels
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }
}
