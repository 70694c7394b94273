/*
 * Fills a statistics window from the given asset list and counts: totals, favorites, missing
 * files, and a count and size row for each asset type, with sizes shown in binary units.
 */
using System.Windows;
using MaterialManager.Models;

namespace MaterialManager.Views.Dialogs;

public partial class LibraryStatsDialog : Window
{
	public LibraryStatsDialog(IReadOnlyList<Asset> assets, int projectCount, int folderCount)
	{
		InitializeComponent();

		int total = assets.Count;
		// Sizes are summed as long, so totals past 2 GB do not overflow.
		long totalSize = assets.Sum(a => a.FileSize);
		int favorites = assets.Count(a => a.IsFavorite);
		int missing = assets.Count(a => a.IsFileMissing);

		TotalCountText.Text = $"{total:N0} 件";
		TotalSizeText.Text = FormatSize(totalSize);
		FavoriteCountText.Text = $"{favorites:N0} 件";
		MissingCountText.Text = $"{missing:N0} 件";
		FolderCountText.Text = $"{folderCount:N0} 件";
		ProjectCountText.Text = $"{projectCount:N0} 件";

		SetTypeRow(assets, AssetTypeEnum.Image, ImageCountText, ImageSizeText);
		SetTypeRow(assets, AssetTypeEnum.Video, VideoCountText, VideoSizeText);
		SetTypeRow(assets, AssetTypeEnum.Audio, AudioCountText, AudioSizeText);
		SetTypeRow(assets, AssetTypeEnum.Font, FontCountText, FontSizeText);
		SetTypeRow(assets, AssetTypeEnum.Other, OtherCountText, OtherSizeText);
	}

	private static void SetTypeRow(IReadOnlyList<Asset> assets, AssetTypeEnum type,
		System.Windows.Controls.TextBlock countTb, System.Windows.Controls.TextBlock sizeTb)
	{
		var filtered = assets.Where(a => a.AssetType == type).ToList();
		countTb.Text = $"{filtered.Count:N0} 件";
		// A type with no assets shows a count of 0 and a blank size rather than "0 B".
		sizeTb.Text = filtered.Count > 0 ? FormatSize(filtered.Sum(a => a.FileSize)) : string.Empty;
	}

	/// <summary>
	/// Picks the largest power-of-1024 unit that fits: 1536 bytes gives 1.5 KB, 1023 gives 1023 B.
	/// </summary>
	private static string FormatSize(long bytes) => bytes switch
	{
		>= 1L << 30 => $"{bytes / (double)(1L << 30):F1} GB",
		>= 1L << 20 => $"{bytes / (double)(1L << 20):F1} MB",
		>= 1L << 10 => $"{bytes / (double)(1L << 10):F1} KB",
		_ => $"{bytes} B",
	};

	private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
