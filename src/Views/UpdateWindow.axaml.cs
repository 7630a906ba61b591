/*
 * Shows the update view model in a window that refuses user closing while the model is busy, and
 * shuts the desktop app down on the model's restart request or when a mandatory update closes
 * unapproved.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateWindowViewModel _viewModel;
    /// <summary>
    /// Set only by the model's close request, so that close skips both the busy check and the
    /// mandatory shutdown.
    /// </summary>
    private bool _closeApproved;

    public UpdateWindow()
    {
        InitializeComponent();
    }

    public UpdateWindow(UpdateWindowViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += () =>
        {
            _closeApproved = true;
            Close();
        };
        viewModel.RestartRequested += Shutdown;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // A window built without a model has a null model, which fails this pattern, so it always
        // closes.
        if (!_closeApproved && _viewModel is { IsBusy: true })
        {
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (!_closeApproved && _viewModel is { IsMandatory: true })
            Shutdown();
    }

    private void Shutdown()
    {
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
