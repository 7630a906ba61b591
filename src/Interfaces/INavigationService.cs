/*
 * Screen-switching contract: the current view model, navigation to an instance or by type, and
 * change notification.
 */
using System.ComponentModel;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Interfaces;

public interface INavigationService : INotifyPropertyChanged
{
    ViewModelBase CurrentView { get; }

    void Navigate(ViewModelBase viewModel);

    void GoTo<T>() where T : ViewModelBase;
}
