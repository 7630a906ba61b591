/*
 * Code-behind for a view whose two tap handlers forward to the home and folder-picking commands on
 * its SaveResizeViewModel data context, passing the tap event as the command argument.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Utils;

namespace WatermarkDesktop.Views;

public partial class SaveResizeView : UserControl
{
    public SaveResizeView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }

    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            (DataContext as SaveResizeViewModel).GoHomeCommand.Execute(e);

        }catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Same pattern as Border_Tapped, but runs the folder-picking command.
    /// </summary>
    private void Border_Tapped_1(object? sender, TappedEventArgs e)
    {
        try
        {
            (DataContext as SaveResizeViewModel).PickFolderCommand.Execute(e);

        }
        catch (Exception ex)
        {

        }
    }
}
