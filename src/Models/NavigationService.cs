using CommunityToolkit.Mvvm.ComponentModel;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Models;

public class NavigationService : ObservableObject, INavigationService
{
    private ViewModelBase _currentView;
    
    public ViewModelBase CurrentView
    {
        get => _currentView;
        private set => SetProperty(ref _currentView, value);
    }

    public void Navigate(ViewModelBase viewModel)
    {
        CurrentView = viewModel;
    }
}
