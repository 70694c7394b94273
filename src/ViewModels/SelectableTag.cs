/*
 * Wraps a Tag for a selectable, editable list: selection changes go to a callback given at
 * construction, edits are staged in separate fields, and ApplyEdit copies them onto the Tag and
 * raises change notices.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialManager.Models;
using System.Windows.Media;

using Color = System.Windows.Media.Color;

namespace MaterialManager.ViewModels
{
	public partial class SelectableTag : ObservableObject
	{
		public Tag Tag { get; }

		public Brush ColorBrush
		{
			get
			{
				// An unparsable or null color string yields gray instead of throwing.
				try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(Tag.Color)); }
				catch { return Brushes.Gray; }
			}
		}

		public Brush EditColorBrush
		{
			get
			{
				try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(EditColor)); }
				catch { return Brushes.Gray; }
			}
		}

		[ObservableProperty] private bool _isSelected;
		[ObservableProperty] private bool _isMixed;
		[ObservableProperty] private bool _isEditing;
		[ObservableProperty, NotifyPropertyChangedFor(nameof(EditColorBrush))] private string _editName = string.Empty;
		[ObservableProperty, NotifyPropertyChangedFor(nameof(EditColorBrush))] private string _editColor = "#808080";

		public SelectableTag(Tag tag, Action<SelectableTag> onChanged)
		{
			Tag = tag;
			// Only IsSelected changes invoke the callback, not IsMixed or editing changes.
			PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsSelected)) onChanged(this); };
		}

		public void ApplyEdit()
		{
			Tag.Name = EditName;
			Tag.Color = EditColor;
			OnPropertyChanged(nameof(Tag));
			// ColorBrush is computed, so its change must be raised explicitly after Color is set.
			OnPropertyChanged(nameof(ColorBrush));
		}
	}
}
