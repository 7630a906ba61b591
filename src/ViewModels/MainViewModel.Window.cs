using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WatermarkDesktop.Components;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Messages;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Utils.Helpers;
using WatermarkDesktop.Views;
using static WatermarkDesktop.ViewModels.MainViewModel;

namespace WatermarkDesktop.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        [RelayCommand]
        public async Task OpenSite()
        {
            Check.OpenSite();
        }

        [RelayCommand]
        public async Task NavigateToActivation()
        {
            NavigateActivation();
        }

        /// <summary>
        /// Builds the main screen on the navigation the current window model made (NavigationService.Instance).
        /// </summary>
        public MainViewModel() : this(NavigationService.Instance)
        {
        }

        /// <summary>
        /// The program's main window, set when it opens; the clipboard is reached through it.
        /// </summary>
        public Window Window { get; set; }

        /// <summary>
        /// Shows the update window for the version Update.CheckUpdate found, over the main window.
        /// The check runs on a background thread, so the window is made on the UI thread.
        /// </summary>
        public async Task ShowUpdateWindow()
        {
            await Dispatcher.UIThread.InvokeAsync(() => new UpdateWindow(new UpdateWindowViewModel(Update.Available)).ShowDialog(Window));
        }

        [RelayCommand]
        public async Task Copy()
        {
            var text = Ann.Text;
            await TopLevel.GetTopLevel(Constants.MainVM.Window).Clipboard.SetTextAsync(text);
            // The copied-notice flag is shown for two seconds and then cleared, without blocking
            // the command.
            await Task.Run(async () =>
            {
                IsShowing = true;
                await Task.Delay(2000);
                IsShowing = false;
            });
        }

        [RelayCommand]
        public async Task Show()
        {
            DevelopMessageBox.Show();
        }
    }
}
