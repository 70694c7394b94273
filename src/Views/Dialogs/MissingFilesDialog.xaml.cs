/*
 * Lists the file paths of missing assets and records the action the user picks, with a new path or
 * search folder when that action needs one; the caller reads Result after the window closes.
 */
using System.IO;
using System.Windows;
using MaterialManager.Models;
using Microsoft.Win32;

namespace MaterialManager.Views.Dialogs;

public partial class MissingFilesDialog : Window
{
	private readonly List<Asset> _assets;

	public enum ResultEnum
	{
		Remove,
		Repath,
		Later,
		AutoRelink,
	}

	/// <summary>ユーザーが選択したアクション。</summary>
	public ResultEnum Result { get; private set; } = ResultEnum.Later;

	/// <summary>再リンク用に新しく選んだパス。Result == Repath のときのみ有効。</summary>
	public string? NewPath { get; private set; }

	/// <summary>ハッシュ検索するフォルダ。Result == AutoRelink のときのみ有効。</summary>
	public string? SearchFolder { get; private set; }

	public MissingFilesDialog(List<Asset> assets)
	{
		InitializeComponent();
		_assets = assets;
		FileListBox.ItemsSource = assets.Select(a => a.FilePath).ToList();
		// Repath is offered only for a single asset, since OnRepathClick works on the first one.
		RepathButton.Visibility = assets.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void OnRepathClick(object sender, RoutedEventArgs e)
	{
		Asset asset = _assets[0];
		string ext = Path.GetExtension(asset.FilePath);
		var dlg = new OpenFileDialog
		{
			Title = "新しいファイルの場所を選択",
			FileName = asset.FileName,
			Filter = $"対象ファイル (*{ext})|*{ext}|すべてのファイル|*.*",
		};
		// Cancelling the picker leaves this dialog open and Result unchanged.
		if (dlg.ShowDialog(this) != true)
			return;
		NewPath = dlg.FileName;
		Result = ResultEnum.Repath;
		Close();
	}

	private void OnRemoveClick(object sender, RoutedEventArgs e)
	{
		Result = ResultEnum.Remove;
		Close();
	}

	private void OnLaterClick(object sender, RoutedEventArgs e)
	{
		// Closing the window any other way also leaves Result at its initial Later.
		Result = ResultEnum.Later;
		Close();
	}

	private void OnAutoRelinkClick(object sender, RoutedEventArgs e)
	{
		var dlg = new OpenFolderDialog
		{
			Title = "ハッシュで検索するフォルダを選択",
		};
		if (dlg.ShowDialog(this) != true)
			return;
		SearchFolder = dlg.FolderName;
		Result = ResultEnum.AutoRelink;
		Close();
	}
}
