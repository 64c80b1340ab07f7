/*
 * Keeps the app running in the notification area and lets it be controlled from there. Initialize
 * must be called once with the main window and view model. Until then both are null and every menu
 * action does nothing. Minimizing or closing the window only hides it, so the Salir menu item is
 * the exit path. It stops the server, disposes the tray icon and shuts the WPF application down.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TicketPrinterAgent.ViewModels;
using MessageBox = System.Windows.Forms.MessageBox;

namespace TicketPrinterAgent.Services
{
    public class TrayService : IDisposable
    {
        private NotifyIcon? _notifyIcon;
        private Window? _mainWindow;
        private MainViewModel? _viewModel;

        public void Initialize(Window mainWindow, MainViewModel viewModel)
        {
            _mainWindow = mainWindow;
            _viewModel = viewModel;

            // The menu items and the icon are built before the icon becomes visible, so the icon
            // appears with its menu ready.
            _notifyIcon = new NotifyIcon
            {
                Text = "Ticket Printer Agent",
                Icon = LoadTrayIcon(),
                Visible = true,
                ContextMenuStrip = BuildMenu()
            };

            _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

            _mainWindow.StateChanged += (_, _) =>
            {
                if (_mainWindow.WindowState == WindowState.Minimized)
                {
                    HideToTray();
                }
            };

            // Closing is always cancelled. The window stays alive hidden, and the server keeps
            // running behind it.
            _mainWindow.Closing += (_, e) =>
            {
                e.Cancel = true;
                HideToTray();
            };
        }

        /// <summary>
        /// The icon comes from the WPF resource at Assets/ico.ico. A missing stream or any
        /// exception falls back to the standard application icon. The clone is returned so the icon
        /// handed to the tray is separate from the one the using block disposes.
        /// </summary>
        private System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var resourceUri = new Uri("pack://application:,,,/Assets/ico.ico", UriKind.Absolute);
                var resourceInfo = System.Windows.Application.GetResourceStream(resourceUri);

                if (resourceInfo?.Stream == null)
                {
                    return System.Drawing.SystemIcons.Application;
                }

                using var icon = new System.Drawing.Icon(resourceInfo.Stream);

                return (System.Drawing.Icon)icon.Clone();
            }
            catch
            {
                return System.Drawing.SystemIcons.Application;
            }
        }

        private ContextMenuStrip BuildMenu()
        {
            var menu = new ContextMenuStrip();

            menu.Items.Add("Abrir aplicación", null, (_, _) => ShowMainWindow());
            menu.Items.Add(new ToolStripSeparator());

            // Each action returns quietly when there is no view model and awaits the view model's
            // tray-specific method.
            menu.Items.Add("Activar controlador", null, async (_, _) =>
            {
                if (_viewModel != null)
                {
                    await _viewModel.StartServerFromTrayAsync();
                }
            });

            menu.Items.Add("Desactivar controlador", null, async (_, _) =>
            {
                if (_viewModel != null)
                {
                    await _viewModel.StopServerFromTrayAsync();
                }
            });

            menu.Items.Add("Imprimir prueba", null, async (_, _) =>
            {
                if (_viewModel != null)
                {
                    await _viewModel.PrintTestFromTrayAsync();
                }
            });

            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("Ver estado", null, (_, _) =>
            {
                // The dialog shows the view model's status text, or DESCONOCIDO when there is
                // none, next to the fixed text 5151.
                var status = _viewModel?.ControllerStatusText ?? "DESCONOCIDO";
                MessageBox.Show(
                    $"Estado del controlador: {status}\nPuerto: 5151",
                    "Ticket Printer Agent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });

            menu.Items.Add(new ToolStripSeparator());

            // The server is stopped first and the icon is removed before Shutdown, so no icon is
            // left behind in the notification area.
            menu.Items.Add("Salir", null, async (_, _) =>
            {
                if (_viewModel != null)
                {
                    await _viewModel.StopServerFromTrayAsync();
                }

                Dispose();
                System.Windows.Application.Current.Shutdown();
            });

            return menu;
        }

        private void HideToTray()
        {
            if (_mainWindow == null)
                return;

            _mainWindow.Hide();
            // A balloon appears for about 2.5 seconds every time the window is hidden.
            _notifyIcon?.ShowBalloonTip(
                2500,
                "Ticket Printer Agent",
                "La aplicación sigue ejecutándose en segundo plano.",
                ToolTipIcon.Info);
        }

        private void ShowMainWindow()
        {
            if (_mainWindow == null)
                return;

            // The window must be shown before its state is restored, and Activate then brings it
            // to the front.
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }

        /// <summary>
        /// Hiding the icon before disposing it removes it from the notification area. Clearing the
        /// field makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }
    }
}
