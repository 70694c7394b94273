/*
 * Reads the technical properties of an image, video or audio file with TagLib on a background
 * thread and returns them as a new AssetMetadata for the caller to store. Values that TagLib
 * reports as zero become null rather than zero, and any failure gives null.
 */
using MaterialManager.Models;

namespace MaterialManager.Services;

/// <summary>TagLibSharp で画像・動画・音声のメタデータ（解像度・長さ・コーデック等）を読み取るサービス。</summary>
public class MediaMetadataService
{
    /// <summary>
    /// ファイルを UI スレッド外で読み、そのアセット用の新しい AssetMetadata を返す。
    /// 読めない場合やメタデータの無い種別（フォント・その他）は null。
    /// </summary>
    public Task<AssetMetadata?> ExtractAsync(Asset asset)
    {
        // Copied before Task.Run so the background thread never reads the asset entity.
        var (id, path, type) = (asset.Id, asset.FilePath, asset.AssetType);
        if (type is not (AssetTypeEnum.Image or AssetTypeEnum.Video or AssetTypeEnum.Audio))
            return Task.FromResult<AssetMetadata?>(null);

        // Maps zero or negative values to null; for example, a width of 0 gives null, while 1920
        // stays 1920.
        static int? Positive(int value) => value > 0 ? value : null;

        return Task.Run<AssetMetadata?>(() =>
        {
            try
            {
                using var file = TagLib.File.Create(path);
                var p = file.Properties;
                if (p == null) return null;

                var metadata = new AssetMetadata { AssetId = id };
                if (type == AssetTypeEnum.Image)
                {
                    // Photo dimensions are preferred; video dimensions are used when the photo
                    // value is zero.
                    metadata.Width = Positive(p.PhotoWidth > 0 ? p.PhotoWidth : p.VideoWidth);
                    metadata.Height = Positive(p.PhotoHeight > 0 ? p.PhotoHeight : p.VideoHeight);
                    return metadata;
                }

                // Duration stays null unless it is positive, for video and audio alike.
                if (p.Duration > TimeSpan.Zero) metadata.Duration = p.Duration;
                if (type == AssetTypeEnum.Video)
                {
                    metadata.Width = Positive(p.VideoWidth);
                    metadata.Height = Positive(p.VideoHeight);
                    // Uses the description of the first video codec, or else the properties'
                    // combined description.
                    metadata.Codec = p.Codecs.OfType<TagLib.IVideoCodec>().FirstOrDefault()?.Description ?? p.Description;
                }
                else
                {
                    metadata.SampleRate = Positive(p.AudioSampleRate);
                    metadata.Channels = Positive(p.AudioChannels);
                    metadata.Codec = p.Codecs.OfType<TagLib.IAudioCodec>().FirstOrDefault()?.Description ?? p.Description;
                }
                return metadata;
            }
            catch
            {
                // Any exception, such as from an unsupported or unreadable file, ends up here as
                // null.
                return null;
            }
        });
    }
}
