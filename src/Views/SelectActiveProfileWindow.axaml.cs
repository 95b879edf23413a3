/*
 * Lists the spec profiles the loader finds, preselects the active one, and lets the user commit a
 * choice with the button or a double-tap. The constructor loads profiles into an observable list
 * bound to the list box. Selection changes update SelectedProfile, and Confirm records the chosen
 * profile and its id and sets IsConfirmed. In choose-only mode the window then closes with true so
 * the caller reads those properties; otherwise it builds a MainWindow, makes it the desktop
 * lifetime's main window, shows it and closes. Cancel closes with false without setting
 * IsConfirmed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;

namespace GalmeVik.Views
{
    public partial class SelectActiveProfileWindow : Window
    {
        /// <summary>
        /// Used to create the loader's logger and passed on to MainWindow in the first-launch flow.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Bound as the list box's ItemsSource, so added items appear without rebinding; cleared
        /// before each load.
        /// </summary>
        private readonly ObservableCollection<SpecProfileListItem> _profiles
            = new ObservableCollection<SpecProfileListItem>();

        // True once the user has confirmed profile selection (Select/Switch/double-tap)
        public bool IsConfirmed { get; private set; }

        // Populated even when chooseOnly == true
        public SpecProfile? SelectedProfile { get; private set; }
        /// <summary>
        /// Set only in Confirm, unlike SelectedProfile, which also follows list selection.
        /// </summary>
        public int? SelectedProfileId { get; private set; }

        // Default constructor: first-launch flow (creates MainWindow on Select)
        public SelectActiveProfileWindow()
            : this(LoggerFactory.Create(builder => builder.ClearProviders()), activeProfileName: null, chooseOnly: false)
        {
        }

        // Full constructor: chooseOnly == true  → user is switching spec profile mid-session
        //                                           → do NOT open a new MainWindow; return choice to caller
        //                   chooseOnly == false → first-launch flow → DO open MainWindow
        public SelectActiveProfileWindow(ILoggerFactory loggerFactory,
                                          string? activeProfileName = null,
                                          bool chooseOnly = false)
        {
            // Must run first so the named controls used below, such as ProfilesListBox, BtnSelect
            // and StatusText, exist.
            InitializeComponent();

            _loggerFactory = loggerFactory;
            _chooseOnly = chooseOnly;

            ProfilesListBox.ItemsSource = _profiles;

            // Choose-only mode opens over an owner window, while the first launch centres on the
            // screen.
            WindowStartupLocation = chooseOnly
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;

            if (chooseOnly)
            {
                Title = "Switch Spec Profile";
                // Visually indicate the commit action is switching
                BtnSelect.Content = "Switch";
            }

            // Runs last, after _chooseOnly and the list binding are set up.
            LoadProfiles(activeProfileName);
        }

        private readonly bool _chooseOnly;

        private void LoadProfiles(string? activeProfileName)
        {
            try
            {
                // A new loader is created on each call, and LoadAll must run before GetAll or
                // GetProfileId.
                var loader = new SpecProfileLoader(_loggerFactory.CreateLogger<SpecProfileLoader>());
                loader.LoadAll();

                _profiles.Clear();

                foreach (var profile in loader.GetAll())
                    _profiles.Add(new SpecProfileListItem(profile, loader.GetProfileId(profile.Name)));

                // Default selection: the currently active profile when known, otherwise the first one
                ProfilesListBox.SelectedItem =
                    _profiles.FirstOrDefault(p =>
                        string.Equals(p.Profile.Name, activeProfileName,
                                      StringComparison.OrdinalIgnoreCase))
                    ?? _profiles.FirstOrDefault();

                StatusText.Text = _profiles.Count == 0
                    ? "No profiles found."
                    : $"{_profiles.Count} profile(s) available.";
            }
            catch (Exception ex)
            {
                // The window stays open, and Select with nothing selected only reports "Select a
                // profile first."
                StatusText.Text = "Failed to load profiles: " + ex.Message;
            }
        }

        private void ProfilesListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Becomes null when the selection is cleared; neither the id nor IsConfirmed changes
            // here.
            SelectedProfile = (ProfilesListBox.SelectedItem as SpecProfileListItem)?.Profile;
        }

        private void ProfilesListBox_DoubleTapped(object? sender, TappedEventArgs e)
        {
            // Only double-taps inside a list item count, so double-tapping empty list space does
            // nothing.
            var clickedItem = (e.Source as Control)?.FindAncestorOfType<ListBoxItem>();
            if (clickedItem == null) return;
            if (ProfilesListBox.SelectedItem is SpecProfileListItem)
                Confirm();
        }

        private void BtnSelect_Click(object? sender, RoutedEventArgs e) => Confirm();

        private void Confirm()
        {
            // Reads the list box directly, so the profile and its id come from the same item.
            var selected = ProfilesListBox.SelectedItem as SpecProfileListItem;
            if (selected == null)
            {
                StatusText.Text = "Select a profile first.";
                return;
            }

            // Capture the selection for callers (needed especially when _chooseOnly == true)
            SelectedProfile = selected.Profile;
            SelectedProfileId = selected.ProfileId;
            IsConfirmed = true;

            if (_chooseOnly)
            {
                // Caller decides what to do with the selection
                Close(true);
                return;
            }

            // First-launch flow: user needs a main window to work in
            var main = new MainWindow(selected.Profile, selected.ProfileId, _loggerFactory);
            // Reassigned before this window closes so the desktop lifetime tracks the new window;
            // without a classic desktop lifetime, the window is still shown.
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
            {
                lt.MainWindow = main;
            }
            main.Show();
            // The true result lets a dialog caller tell a confirmation apart from Cancel.
            Close(true);
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close(false);
    }
}
