/*
 * Builds the home screen's state. The constructor reads the built-in template file and, if
 * present, the saved template file. Each is decrypted with Singleton.FileKey and deserialized, and
 * two ItemModel lists are kept per template, one built with true and one with false. These feed
 * the combined sets on Singleton that other view models share. The activation check copies its
 * result into Singleton and into bindable properties, and the commands swap the current view
 * through the navigation service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using WatermarkDesktop.Models;
using System.Collections.Generic;
using System.Linq;
using WatermarkDesktop.Interfaces;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace WatermarkDesktop.ViewModels
{

    public partial class HomeViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool canSelectFormat = true;

        /// <summary>
        /// The activation flags and end date are copied from Singleton once, when the view model is
        /// created; they change afterwards only through RunCheck.
        /// </summary>
        [ObservableProperty]
        private bool isNotActivated = Singleton.IsNotActivated;

        [ObservableProperty]
        private bool isActivated = Singleton.IsActivated;

        [ObservableProperty]
        private string endDate = Singleton.EndDate;

        private readonly INavigationService _navigationService;

        public HomeViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
            // All six collections are replaced on every construction, so templates loaded by an
            // earlier HomeViewModel are dropped rather than duplicated.
            Singleton.Templates = new();
            Singleton.SavedTemplates = new();
            Singleton.CombinedTemplates = new();
            Singleton.FullTemplates = new();
            Singleton.FullSavedTemplates = new();
            Singleton.FullCombinedTemplates = new();

            using (StreamReader sr = new StreamReader(AppPaths.BuiltInTemplates))
            {
                string templates = sr.ReadToEnd();
                templates = Cipher.Decrypt(templates, Singleton.FileKey);
                var dataObj = JsonSerializer.Deserialize<List<List<CompactItemModel>>>(templates);
                // Each template is turned into two lists from the same compact items: a
                // true-flagged one for Templates and a false-flagged one for FullTemplates, at
                // matching indexes.
                foreach (var template in dataObj)
                {
                    List<ItemModel> obj = template
                        .Select(o => new ItemModel(o, true))
                        .ToList();

                    List<ItemModel> obj1 = template
                        .Select(o => new ItemModel(o, false))
                        .ToList();

                    Singleton.Templates.Add(obj);
                    Singleton.FullTemplates.Add(obj1);
                }
            }

            if (File.Exists(AppPaths.SavedTemplates))
            {
                using (StreamReader sr = new StreamReader(AppPaths.SavedTemplates))
                {
                    string templates = sr.ReadToEnd();

                    // An empty saved file is skipped without decrypting, leaving both saved
                    // collections empty.
                    if (!string.IsNullOrEmpty(templates))
                    {
                        templates = Cipher.Decrypt(templates, Singleton.FileKey);
                        var dataObj = JsonSerializer.Deserialize<List<List<CompactItemModel>>>(templates);
                        foreach (var template in dataObj)
                        {
                            List<ItemModel> obj = template
                                .Select(o => new ItemModel(o, true))
                                .ToList();

                            List<ItemModel> obj1 = template
                                .Select(o => new ItemModel(o, false))
                                .ToList();

                            Singleton.SavedTemplates.Add(obj);
                            Singleton.FullSavedTemplates.Add(obj1);
                        }
                    }
                }
            }

            // Up to three saved templates come first, then built-in templates fill up to nine.
            // With 5 saved, 3 are taken and then 6 built-in; with 1 saved, 8 built-in follow. The
            // outer lists are new, but the ItemModel instances inside are shared with the source
            // collections.
            var temp = Singleton.SavedTemplates.Take(3)
                .Select(inner => new List<ItemModel>(inner)).ToList();
            temp.AddRange(Singleton.Templates.Take(9 - temp.Count).Select(inner => new List<ItemModel>(inner)));


            // The same selection is repeated for the false-flagged lists, so both combined sets
            // line up index by index.
            var tem = Singleton.FullSavedTemplates.Take(3)
                .Select(inner => new List<ItemModel>(inner)).ToList();
            tem.AddRange(Singleton.FullTemplates.Take(9 - tem.Count).Select(inner => new List<ItemModel>(inner)));


            Singleton.CombinedTemplates = temp;
            Singleton.FullCombinedTemplates = tem;
        }

        /// <summary>
        /// Singleton.IsChecked is set whether the check succeeds or throws, so the check counts as
        /// done either way.
        /// </summary>
        private async void Load()
        {
            try
            {
                await RunCheck();
                Singleton.IsChecked = true;
            }
            catch
            {
                Singleton.IsChecked = true;
            }
        }

        private async Task RunCheck()
        {
            // The result is written to both Singleton and the observable properties, so bound
            // controls update and later view models read the same state. EndDate is re-read in
            // both branches.
            if (await WatermarkWorker.Check(Singleton.GetMacAddress()))
            {
                Singleton.IsActivated = true;
                Singleton.IsNotActivated = false;
                IsNotActivated = false;
                IsActivated = true;
                EndDate = Singleton.EndDate;
            }
            else
            {
                Singleton.IsActivated = false;
                Singleton.IsNotActivated = true;
                IsNotActivated = true;
                IsActivated = false;
                EndDate = Singleton.EndDate;
            }
        }

        [RelayCommand]
        private async Task NavigateToImageSelection()
        {
            // IsPhoto is set before navigating so the next screens can tell photo work from video
            // work.
            Singleton.IsPhoto = true;
            _navigationService.Navigate(new ImageSelectionViewModel(_navigationService));
        }

        [RelayCommand]
        private async Task NavigateToVideoSelection()
        {
            Singleton.IsPhoto = false;
            _navigationService.Navigate(new VideoSelectionViewModel(_navigationService));
        }

        [RelayCommand]
        private async Task NavigateToActivation()
        {
            _navigationService.Navigate(new ActivationViewModel(_navigationService));
        }

        [RelayCommand]
        private async Task NavigateHome()
        {
            _navigationService.Navigate(new MainViewModel(_navigationService));
        }
    }
}
