/*
 * Empty abstract base giving view models ObservableObject property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MaterialManager.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
