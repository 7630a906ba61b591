/*
 * Main application window. On open it publishes the main view model in Constants.MainVM, links it
 * back to this window, and may check for updates in the background. On close it can put back the
 * image file, then ends the process.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using SixLabors.ImageSharp.Formats.Webp;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Utils.Helpers;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.WattermarkFunctions;
using static WatermarkDesktop.ViewModels.MainViewModel;
using Point = SixLabors.ImageSharp.Point;

namespace WatermarkDesktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ThemeChanger.Changer(this);
        // Files dropped anywhere on the window are routed to Drop.
        AddHandler(DragDrop.DropEvent, Drop);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Runs once the window opens, because DataContext (a MainWindowViewModel, set after
        // construction) has by then navigated to the main screen; the cast throws if it is not a MainViewModel.
        Constants.MainVM = (MainViewModel)((MainWindowViewModel)DataContext)._navigationService.CurrentView;
        Constants.MainVM.Window = this;

        // If the stored skip version equals the running assembly's version string, no update check
        // runs.
        if(Info.SkipVersion == Assembly.GetExecutingAssembly().GetName().Version.ToString()) 
            return;

        // The check runs off the UI thread so opening is not blocked, and ShowUpdateWindow moves
        // the dialog onto the UI thread.
        Task.Run(async () =>
        {
            if (await Update.CheckUpdate())
            {
                await Constants.MainVM.ShowUpdateWindow();
            }
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        var vm = (MainWindowViewModel)DataContext;
        if (vm._navigationService.CurrentView is ImageWatermarkViewModel imvm)
        {
            // This happens only when the image editor is open with unsaved changes and the local
            // copy exists. The copy overwrites MainPath, returning the file there to its saved
            // state.
            if (!imvm.IsSaved)
            if (File.Exists(Path.Combine(Info.LocalFolder, Info.LastWmFile)))
            {
                File.Move(Path.Combine(Info.LocalFolder, Info.LastWmFile), imvm.MainPath, true);
                File.Delete(Path.Combine(Info.LocalFolder, Info.LastWmFile));
            }
        }
        Helper.Notify();
        // Exit code 0 ends the process at once, after Helper.Notify has run.
        Environment.Exit(0);
    }
}
