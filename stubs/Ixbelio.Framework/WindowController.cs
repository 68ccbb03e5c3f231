// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Ixbelio.WpfControls;
using Microsoft.Win32;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Shows view models in the windows registered for them, and gives view models the few WPF
    /// services they need (file dialogs, the UI thread, command refresh).
    /// </summary>
    public static class WindowController
    {
        private static readonly Dictionary<Type, Type> Views = new Dictionary<Type, Type>();
        private static readonly Dictionary<WindowViewModel, Window> OpenWindows = new Dictionary<WindowViewModel, Window>();

        /// <summary>
        /// Registers the window type shown for a view model type.
        /// </summary>
        public static void AddView(Type viewModelType, Type windowType)
        {
            Views[viewModelType] = windowType;
        }

        /// <summary>
        /// Creates the registered window for the view model and shows it; modal waits until it closes.
        /// </summary>
        public static void Show(WindowViewModel viewModel, bool modal = false)
        {
            Window window = (Window)Activator.CreateInstance(Views[viewModel.GetType()]);
            window.DataContext = viewModel;
            if (viewModel.Name != null)
            {
                window.Title = viewModel.Name;
            }

            Window owner = GetActiveWindow();
            if (owner != null && owner != window)
            {
                window.Owner = owner;
            }

            EventHandler closeRequested = (sender, e) => window.Close();
            viewModel.CloseRequested += closeRequested;
            window.Closed += (sender, e) =>
            {
                viewModel.CloseRequested -= closeRequested;
                OpenWindows.Remove(viewModel);
                viewModel.CloseViewModel(window, e);
            };
            OpenWindows[viewModel] = window;

            if (modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
        }

        /// <summary>
        /// Brings the view model's open window to the front, restoring it if minimized.
        /// </summary>
        public static void ActivateWindow(WindowViewModel viewModel)
        {
            Window window;
            if (viewModel == null || !OpenWindows.TryGetValue(viewModel, out window))
            {
                return;
            }
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }

        /// <summary>
        /// Creates an open or a save file dialog.
        /// </summary>
        public static FileDialog CreateFileDialog(FileDialogType type)
        {
            if (type == FileDialogType.Save)
            {
                return new SaveFileDialog();
            }
            return new OpenFileDialog();
        }

        /// <summary>
        /// Shows the file dialog, owned by the active window; true when the user chose a file.
        /// </summary>
        public static bool? ShowFileDialog(FileDialog dialog)
        {
            Window owner = GetActiveWindow();
            return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }

        /// <summary>
        /// Runs the action on the UI thread (waiting for it), or directly when already there or
        /// when there is no application.
        /// </summary>
        public static void Dispatch(Action action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Makes WPF re-check every command's CanExecute.
        /// </summary>
        public static void RefreshCommandStatus()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The application's active window, or null.
        /// </summary>
        private static Window GetActiveWindow()
        {
            Application application = Application.Current;
            if (application == null)
            {
                return null;
            }
            foreach (Window window in application.Windows)
            {
                if (window.IsActive)
                {
                    return window;
                }
            }
            return null;
        }
    }
}
