/*
 * Catalog entry for one media file: file facts, descriptive and credit fields, links to tags,
 * projects and collections, and an optional parent asset. Only ThumbnailPath, ParentAssetId,
 * IsFavorite and IsFileMissing raise PropertyChanged, so bound views refresh for those four alone.
 * Every other property changes without notice.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace MaterialManager.Models;

public class Asset : INotifyPropertyChanged
{
    /// <summary>
    /// Each instance gets a fresh Guid, and ThumbnailService names the cached thumbnail file after
    /// it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public AssetTypeEnum AssetType { get; set; }
    public long FileSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the instance is constructed.
    /// </summary>
    public DateTime RegisteredAt { get; set; } = DateTime.UtcNow;

    private string? _thumbnailPath;
    public string? ThumbnailPath
    {
        get => _thumbnailPath;
        set
        {
            // An equal assignment returns early, so no event fires when the value does not change;
            // the other notifying setters follow the same pattern.
            if (_thumbnailPath == value) return;
            _thumbnailPath = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailPath)));
        }
    }

    public string? FileHash { get; set; }
    public string? Note { get; set; }
    public string? Author { get; set; }
    public string? Copyright { get; set; }
    public bool CreditRequired { get; set; }
    public int UsageCount { get; set; }

    private Guid? _parentAssetId;
    public Guid? ParentAssetId
    {
        get => _parentAssetId;
        set
        {
            if (_parentAssetId == value) return;
            _parentAssetId = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ParentAssetId)));
            // IsChildAsset is computed from ParentAssetId, so its change is announced here as
            // well.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChildAsset)));
        }
    }

    public float? VolumeGainDb { get; set; }

    public bool IsChildAsset => ParentAssetId.HasValue;

    public AssetMetadata? Metadata { get; set; }
    public List<Tag> Tags { get; set; } = new();
    public List<Project> Projects { get; set; } = new();
    public List<Collection> Collections { get; set; } = new();

    private bool _isFavorite;
    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (_isFavorite == value) return;
            _isFavorite = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
        }
    }

    private bool _isFileMissing;
    /// <summary>
    /// Excluded from the database mapping, so this flag exists only in memory and starts false on
    /// every load.
    /// </summary>
    [NotMapped]
    public bool IsFileMissing
    {
        get => _isFileMissing;
        set
        {
            if (_isFileMissing == value) return;
            _isFileMissing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFileMissing)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
