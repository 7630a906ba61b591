/*
 * Common base for view models, adding ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WatermarkDesktop.ViewModels;

public class ViewModelBase : ObservableObject
{
}
