/*
 * Builds the log, config, printer (with ticket rendering) and HTTP server services once. It hands
 * them to a MainViewModel that becomes the data context. After the window loads, it starts the
 * tray service and then awaits the view model's LoadAsync. The copy button reads the agent token
 * from the view model's Config.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using TicketPrinterAgent.Services;
using TicketPrinterAgent.ViewModels;

namespace TicketPrinterAgent.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly TrayService _trayService;

    public MainWindow()
    {
        InitializeComponent();
        TryLoadWindowIcon();

        var logService = new LogService();
        var configService = new ConfigService();
        var printerService = new PrinterService(new TicketRenderService());
        var httpServerService = new HttpServerService(printerService, configService, logService);

        _viewModel = new MainViewModel(configService, printerService, httpServerService, logService);
        _trayService = new TrayService();

        DataContext = _viewModel;

        Loaded += async (_, _) =>
        {
            _trayService.Initialize(this, _viewModel);
            await _viewModel.LoadAsync();
        };
    }

    private void TryLoadWindowIcon()
    {
        try
        {
            // A missing or unreadable icon resource is ignored, and the window keeps its default
            // icon.
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/ico.ico", UriKind.Absolute));
        }
        catch
        {
        }
    }

    private void CopyToken_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only token copies nothing and shows no message.
        if (!string.IsNullOrWhiteSpace(_viewModel.Config.AgentToken))
        {
            Clipboard.SetText(_viewModel.Config.AgentToken);
            MessageBox.Show("Token copiado al portapapeles.", "Token", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
