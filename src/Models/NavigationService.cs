/*
 * Keeps the view model shown as the current screen and raises a change notification each time it
 * is replaced, so a bound view can swap its content. Navigate takes a ready instance, while GoTo
 * asks the factory to build one from a type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Models;

public class NavigationService : ObservableObject, INavigationService
{
    private ViewModelBase _currentView;

    /// <summary>
    /// Builds the screen GoTo asks for; null when the service is only navigated with ready view models.
    /// </summary>
    private readonly Func<Type, ViewModelBase> _factory;

    /// <summary>
    /// The navigation of the program's window, for code that has no service handed to it.
    /// </summary>
    public static INavigationService Instance { get; set; }

    public NavigationService()
    {
    }

    public NavigationService(Func<Type, ViewModelBase> factory)
    {
        _factory = factory;
    }
    
    public ViewModelBase CurrentView
    {
        get => _currentView;
        private set => SetProperty(ref _currentView, value);
    }

    public void Navigate(ViewModelBase viewModel)
    {
        CurrentView = viewModel;
    }

    /// <summary>
    /// Needs the factory constructor. With the parameterless one, _factory stays null and this call
    /// throws.
    /// </summary>
    public void GoTo<T>() where T : ViewModelBase
    {
        Navigate(_factory(typeof(T)));
    }
}
