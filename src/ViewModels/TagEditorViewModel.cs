/*
 * Lets the user choose which tags are attached to one or more assets, and create, rename, recolor
 * or delete tags through TagService. LoadAsync must run first: it fills TagItems with every tag
 * and marks each one as selected. With several assets, a tag that only some of them carry is
 * marked mixed, and tags that all of them carry are recorded. Renaming runs through BeginEdit,
 * then CommitEditAsync or CancelEdit, and _editingItem tracks the single row in edit mode.
 * SaveAsync writes the selection through TagService, mirrors it into each asset's Tags list, then
 * closes the window given to SetWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Models;
using MaterialManager.Services;
using System.Windows;
using System.Windows.Media;

namespace MaterialManager.ViewModels;

public partial class TagEditorViewModel : ObservableObject
{
    private readonly TagService _tagService;
    private readonly IReadOnlyList<Asset> _assets;
    private SelectableTag? _editingItem;
    /// <summary>
    /// Holds the tags that every asset carried at load time. When saving several assets, only these
    /// tags are removed if deselected, so a mixed tag left unselected stays on the assets that
    /// already had it.
    /// </summary>
    private readonly HashSet<Guid> _initialAllSelected = new();

    // プリセットカラー
    public static IReadOnlyList<string> ColorPalette { get; } = new[]
    {
        "#E74C3C", "#E67E22", "#F1C40F", "#2ECC71", "#3498DB", "#808080"
    };

    public ObservableCollection<SelectableTag> TagItems { get; } = new();

    [ObservableProperty]
    private string _newTagName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewTagColorBrush))]
    private string _newTagColor = "#808080";
    
    public string AssetName => _assets.Count == 1 ? _assets[0].FileName : $"{_assets.Count} 件選択中";

    public Brush NewTagColorBrush
    {
        get
        {
            try
            {
                // If NewTagColor cannot be parsed as a color, the catch returns gray instead of
                // letting the exception reach the binding.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(NewTagColor)!);
            }
            catch
            {
                return Brushes.Gray;
            }
        }
    }

    public TagEditorViewModel(TagService tagService, IReadOnlyList<Asset> assets)
    {
        _tagService = tagService;
        _assets = assets;
    }

    public async Task LoadAsync()
    {
        var allTags = await _tagService.GetAllTagsAsync();
        _initialAllSelected.Clear();

        if (_assets.Count == 1)
        {
            var currentTagIds = _assets[0].Tags.Select(t => t.Id).ToHashSet();
            TagItems.Clear();
            foreach (var tag in allTags)
            {
                TagItems.Add(new SelectableTag(tag, _ => { })
                {
                    IsSelected = currentTagIds.Contains(tag.Id)
                });
            }
        }
        else
        {
            // Counts how many of the assets carry each tag. For example, with 3 assets, a tag on 2
            // of them gets count 2 and shows as mixed but not selected, while a tag on all 3 is
            // selected and recorded in _initialAllSelected.
            var assetCountByTag = new Dictionary<Guid, int>();
            foreach (var asset in _assets)
                foreach (var tag in asset.Tags)
                    assetCountByTag[tag.Id] = assetCountByTag.GetValueOrDefault(tag.Id) + 1;

            int total = _assets.Count;
            TagItems.Clear();
            foreach (var tag in allTags)
            {
                int count = assetCountByTag.GetValueOrDefault(tag.Id);
                var item = new SelectableTag(tag, _ => { })
                {
                    IsSelected = count == total,
                    IsMixed = count > 0 && count < total,
                };
                TagItems.Add(item);
                if (count == total)
                    _initialAllSelected.Add(tag.Id);
            }
        }
    }

    // ウィンドウ参照
    private Window? _window;
    public void SetWindow(Window window) => _window = window;

    [RelayCommand]
    private void SelectColor(string color) => NewTagColor = color;

    [RelayCommand]
    private void BeginEdit(SelectableTag item)
    {
        // Only one row is edited at a time, and a previously edited row leaves edit mode without
        // committing its changes.
        if (_editingItem != null) _editingItem.IsEditing = false;
        item.EditName = item.Tag.Name;
        item.EditColor = item.Tag.Color;
        item.IsEditing = true;
        _editingItem = item;
    }

    [RelayCommand]
    private async Task CommitEditAsync(SelectableTag item)
    {
        var name = item.EditName.Trim();
        // A blank name returns early, so the row stays in edit mode.
        if (string.IsNullOrEmpty(name)) return;
        
        await _tagService.UpdateTagAsync(item.Tag.Id, name, item.EditColor);
        // The local tag changes only after the service update completes, so a failed update leaves
        // the row still editing.
        item.ApplyEdit();
        item.IsEditing = false;
        _editingItem = null;
    }

    [RelayCommand]
    private void CancelEdit(SelectableTag item)
    {
        item.IsEditing = false;
        _editingItem = null;
    }

    [RelayCommand]
    private void SelectEditColor(string color)
    {
        // The color goes to the row currently being edited; with no row in edit mode, the click is
        // ignored.
        if (_editingItem == null) return;
        _editingItem.EditColor = color;
    }

    [RelayCommand]
    private async Task CreateTagAsync()
    {
        var name = NewTagName.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // The duplicate check compares names exactly, so "Red" and "red" count as different.
        if (TagItems.Any(t => t.Tag.Name == name)) return;

        var tag = await _tagService.CreateTagAsync(name, NewTagColor);
        // The new tag starts selected, so saving attaches it to the assets.
        TagItems.Add(new SelectableTag(tag, _ => { }) { IsSelected = true });
        NewTagName = string.Empty;
    }

    [RelayCommand]
    private async Task DeleteTagAsync(SelectableTag item)
    {
        await _tagService.DeleteTagAsync(item.Tag.Id);
        TagItems.Remove(item);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_assets.Count == 1)
        {
            var selectedIds = TagItems.Where(t => t.IsSelected).Select(t => t.Tag.Id);
            await _tagService.SetAssetTagsAsync(_assets[0].Id, selectedIds);

            // Rebuilds the asset's in-memory tag list to match what was just saved.
            _assets[0].Tags.Clear();
            foreach (var item in TagItems.Where(x => x.IsSelected))
                _assets[0].Tags.Add(item.Tag);
        }
        else
        {
            foreach (var asset in _assets)
            {
                var currentIds = asset.Tags.Select(t => t.Id).ToHashSet();

                foreach (var item in TagItems)
                {
                    // For each asset, selected tags are added and deselected tags that every asset
                    // had are removed. Mixed tags left unselected are untouched; for example, a
                    // tag on 2 of 3 assets stays on those 2.
                    if (item.IsSelected)
                        currentIds.Add(item.Tag.Id);
                    else if (_initialAllSelected.Contains(item.Tag.Id))
                        currentIds.Remove(item.Tag.Id);
                }

                await _tagService.SetAssetTagsAsync(asset.Id, currentIds);

                asset.Tags.Clear();
                foreach (var item in TagItems.Where(x => currentIds.Contains(x.Tag.Id)))
                    asset.Tags.Add(item.Tag);
            }
        }

        _window?.Close();
    }

    [RelayCommand]
    private void Cancel() => _window?.Close();
}
