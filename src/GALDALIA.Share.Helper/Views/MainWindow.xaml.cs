/*
 * Supplies the value converters used by the window's bindings and the main window's code-behind.
 * The window sets the main view model as its DataContext and forwards file paths dropped onto it
 * to MainViewModel.HandleIncomingFiles, the same entry App uses for debounced batches. It also
 * copies PasswordBox text into the auth view model, since PasswordBox.Password is not a bindable
 * property.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.ViewModels;

namespace GALDALIA.Share.Helper.Views
{
    /// <summary>
    /// A null or non-bool value counts as false, and Invert flips the result before mapping. It
    /// returns Collapsed rather than Hidden, so hidden elements take no layout space. ConvertBack
    /// returns true only for Visible.
    /// </summary>
    public class BoolToVisConverter : IValueConverter
    {
        public bool Invert { get; set; } = false;
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool b = value is bool bVal && bVal;
            if (Invert) b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is Visibility v && v == Visibility.Visible;
        }
    }

    /// <summary>
    /// Negates in both directions; a null or non-bool value counts as false and so becomes true.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool b = value is bool bVal && bVal;
            return !b;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool b = value is bool bVal && bVal;
            return !b;
        }
    }

    /// <summary>
    /// Shows an element when the value is non-null and its ToString text is non-empty. For example,
    /// "" collapses while the integer 0 shows, because its text is "0".
    /// </summary>
    public class NullToVisConverter : IValueConverter
    {
        public bool Invert { get; set; } = false;
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            bool hasValue = value != null && !string.IsNullOrEmpty(value.ToString());
            if (Invert) hasValue = !hasValue;
            return hasValue ? Visibility.Visible : Visibility.Collapsed;
        }
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Compares an int binding with the integer parsed from the parameter's text. For example,
    /// SelectedTabIndex 2 with parameter "2" gives Visible. A non-int value, a null parameter or an
    /// unparseable one gives Collapsed.
    /// </summary>
    public class TabToVisConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int tabIndex && parameter != null)
            {
                if (int.TryParse(parameter.ToString(), out int targetTab))
                {
                    return tabIndex == targetTab ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            return Visibility.Collapsed;
        }
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public class StatusToBrushConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A new brush is built on every call; a status not listed below and any non-status
            // value fall through to the gray default.
            if (value is UploadStatus status)
            {
                switch(status)
                {
                    case UploadStatus.Completed: return new SolidColorBrush(Color.FromRgb(16, 185, 129)); // emerald-500
                    case UploadStatus.Uploading: return new SolidColorBrush(Color.FromRgb(59, 130, 246)); // blue-500
                    case UploadStatus.Queued: // fallthrough
                    case UploadStatus.Scanning: return new SolidColorBrush(Color.FromRgb(245, 158, 11)); // amber-500
                    case UploadStatus.Paused: return new SolidColorBrush(Color.FromRgb(139, 92, 246)); // violet-500
                    case UploadStatus.Failed: return new SolidColorBrush(Color.FromRgb(239, 68, 68)); // red-500
                    case UploadStatus.Cancelled: return new SolidColorBrush(Color.FromRgb(156, 163, 175)); // gray-400
                }
            }
            return new SolidColorBrush(Color.FromRgb(107, 114, 128)); // gray-500
        }
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;

        /// <summary>
        /// The log lines on either side of InitializeComponent show whether markup loading failed.
        /// The rethrow preserves the exception, so App's startup catch reports it and shuts down.
        /// </summary>
        public MainWindow(MainViewModel viewModel)
        {
            try
            {
                GALDALIA.Share.Helper.Services.AppLogger.Log("MainWindow ctor: Before InitializeComponent");
                InitializeComponent();
                GALDALIA.Share.Helper.Services.AppLogger.Log("MainWindow ctor: After InitializeComponent");

                _viewModel = viewModel;
                this.DataContext = _viewModel;
                GALDALIA.Share.Helper.Services.AppLogger.Log("MainWindow ctor: After DataContext set");
            }
            catch (Exception ex)
            {
                GALDALIA.Share.Helper.Services.AppLogger.LogException("MainWindow ctor CRASH", ex);
                throw;
            }
        }

        /// <summary>
        /// Offers Copy only when the drag carries file-drop data, and marks the event handled.
        /// Anything else gets None, which shows the no-drop cursor.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // File-drop data is an array of paths; unlike App's pipe path, nothing here checks
                // that they exist.
                string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    _viewModel.HandleIncomingFiles(files);
                }
            }
        }

        /// <summary>
        /// Each keystroke copies the full password text into the auth view model, because a
        /// PasswordBox cannot be bound.
        /// </summary>
        private void LoginPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box)
            {
                _viewModel.AuthVM.LoginPassword = box.Password;
            }
        }

        private void RegPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box)
            {
                _viewModel.AuthVM.RegPassword = box.Password;
            }
        }
    }
}
