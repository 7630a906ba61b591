/*
 * Code-behind for the convert view: two border tap handlers pass the tap event args to commands on
 * the ConvertViewModel bound as DataContext, one to go home and one to pick a folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Runtime.CompilerServices;
using WatermarkDesktop.Helpers;
using WatermarkDesktop.Tools;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class ConvertView : UserControl
{

    public ConvertView()
    {
        InitializeComponent();
    }

    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        // If DataContext is not a ConvertViewModel, the cast yields null; the exception from that
        // or from the command is caught and ignored, so the tap does nothing.
        try
        {
            (this.DataContext as ConvertViewModel).GoHomeCommand.Execute(e);
        }
        catch (Exception ex)
        {

        }
    }

    private void Border_Tapped_1(object? sender, TappedEventArgs e)
    {
        // Same pattern as above, here running the folder-picking command.
        try
        {
            (this.DataContext as ConvertViewModel).PickFolderCommand.Execute(e);
        }
        catch (Exception ex)
        {

        }
    }
}
