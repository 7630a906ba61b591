/*
 * Drives the update prompt window. It shows the offered and current versions and the release
 * notes. On Update it downloads the installer with progress, applies it, and raises events so the
 * view can close and restart. The busy flag blocks repeated runs and feeds the postpone and idle
 * bindings, and an error message switches the action label to a retry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class UpdateWindowViewModel : ViewModelBase
{
    private readonly UpdateInfo _info;
    /// <summary>
    /// Shared by the download and Later, so postponing cancels a download in flight.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPostpone))]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private bool isIndeterminate;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(ActionText))]
    private string? errorText;

    public event Action? CloseRequested;
    public event Action? RestartRequested;

    public UpdateWindowViewModel(UpdateInfo info)
    {
        _info = info;
        // Blank or whitespace-only notes become null so HasNotes is false; other notes are
        // trimmed.
        Notes = string.IsNullOrWhiteSpace(info.Notes) ? null : info.Notes.Trim();
    }

    public string HeaderText => "Update available";
    public string VersionText => "Version " + _info.Version + " is ready to install";
    public string CurrentVersionText => "You are using version " + UpdateService.CurrentVersion.ToString(3);
    public string? Notes { get; }
    public bool HasNotes => Notes is not null;
    public bool IsMandatory => _info.Mandatory;
    public bool HasError => !string.IsNullOrEmpty(ErrorText);
    /// <summary>
    /// Mandatory updates can never be postponed, and no update can be postponed while a download
    /// runs.
    /// </summary>
    public bool CanPostpone => !IsMandatory && !IsBusy;
    public bool IsIdle => !IsBusy;
    public string ActionText => HasError ? "Try again" : "Update now";

    [RelayCommand]
    private async Task Update()
    {
        // Stops a second concurrent run if the command fires while busy.
        if (IsBusy) return;
        IsBusy = true;
        ErrorText = null;
        Progress = 0;
        IsIndeterminate = true;
        StatusText = "Downloading update...";
        try
        {
            // A negative reported value means the size is unknown. Otherwise the value is a 0 to 1
            // fraction, so 0.4567 gives Progress 45.7 and a status of 46%.
            var progress = new Progress<double>(value =>
            {
                if (value < 0) IsIndeterminate = true;
                else
                {
                    IsIndeterminate = false;
                    Progress = Math.Round(value * 100, 1);
                    StatusText = $"Downloading update... {Progress:0}%";
                }
            });
            var installer = await UpdateService.DownloadAsync(_info, progress, _cancellation.Token);
            IsIndeterminate = true;
            StatusText = "Installing update. The app will restart...";
            UpdateService.ApplyUpdate(installer, _info);
            // Close is raised before restart, so the window is dismissed first.
            CloseRequested?.Invoke();
            RestartRequested?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Cancellation sets no error text, unlike other failures, which reset progress and
            // show the message.
            IsBusy = false;
        }
        catch (Exception ex)
        {
            IsBusy = false;
            IsIndeterminate = false;
            Progress = 0;
            StatusText = string.Empty;
            ErrorText = "Update failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Later()
    {
        _cancellation.Cancel();
        CloseRequested?.Invoke();
    }
}
