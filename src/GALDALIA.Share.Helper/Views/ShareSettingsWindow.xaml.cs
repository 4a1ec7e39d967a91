/*
 * Shows a modal dialog for one share's settings. ShowDialogFor builds the view model, records the
 * info from each Saved event, shows the window owned by the main window when possible, and returns
 * that info after the dialog closes. The window loads its data asynchronously once loaded and
 * closes when the view model asks. It also keeps the password box and the NewPassword property in
 * step in both directions.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using GALDALIA.Share.Helper.ViewModels;

namespace GALDALIA.Share.Helper.Views
{
    public class ShareSettingsResult
    {
        /// <summary>
        /// Holds the info from the last save; NameChanged is read from the view model once the
        /// dialog has closed.
        /// </summary>
        public ShareManagementInfo Info { get; set; } = new();
        public bool NameChanged { get; set; }
    }

    public partial class ShareSettingsWindow : Window
    {
        private readonly ShareSettingsViewModel _viewModel;

        public ShareSettingsWindow(ShareSettingsViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            _viewModel.CloseRequested += Close;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // The load starts once the window is loaded. ShowDialog blocks the caller but keeps
            // dispatching, so the asynchronous load still runs.
            Loaded += async (s, e) => await _viewModel.LoadAsync();
        }

        /// <summary>
        /// Shows the settings dialog for a share and returns the last saved info,
        /// or null when nothing was saved.
        /// </summary>
        public static ShareSettingsResult? ShowDialogFor(IWebShareApiService apiService, IAuthService authService, string shareId)
        {
            var vm = new ShareSettingsViewModel(apiService, authService, shareId);
            ShareManagementInfo? latest = null;
            // Each save overwrites the captured value, so after several saves only the last one is
            // returned.
            vm.Saved += info => latest = info;

            var win = new ShareSettingsWindow(vm);
            try
            {
                var owner = Application.Current?.MainWindow;
                // The owner must be a loaded window other than this dialog; otherwise the dialog
                // opens without an owner.
                if (owner != null && owner.IsLoaded && !ReferenceEquals(owner, win))
                {
                    win.Owner = owner;
                }
            }
            catch (Exception ex)
            {
                // Owner = MainWindow is nice-to-have; if it fails the dialog is still usable.
                AppLogger.Log("[ShareSettingsWindow] Could not set owner window: " + ex.Message);
            }
            // Blocks until the dialog closes, so the result below reflects every save made while
            // it was open.
            win.ShowDialog();

            // `latest` is updated by vm.Saved whenever SaveAsync lands a result.
            return latest != null
                ? new ShareSettingsResult { Info = latest, NameChanged = vm.NameChanged }
                : null;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When the view model clears NewPassword, the box is emptied too. The length check
            // skips the assignment when the box is already empty, so setting Password does not
            // raise PasswordChanged again without need.
            if (e.PropertyName == nameof(ShareSettingsViewModel.NewPassword) && string.IsNullOrEmpty(_viewModel.NewPassword))
            {
                // Clear the PasswordBox when the view model resets the password.
                if (NewPasswordBox.Password.Length > 0)
                    NewPasswordBox.Password = string.Empty;
            }
        }

        private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box)
            {
                // Pushes each edit into the view model, the reverse direction of the reset handled
                // in ViewModel_PropertyChanged.
                _viewModel.NewPassword = box.Password;
            }
        }
    }
}
