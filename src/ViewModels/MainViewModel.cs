/*
 * Drives the main window. It loads AppConfig and exposes its fields as bindable properties whose
 * setters save each edit through a SaveAsync call that is not awaited. It keeps an observable copy
 * of the printer profiles, which SavePrinterProfilesAsync normalizes and writes back. License
 * state flows from LicenseService.ValidateAsync through ApplyLicenseResult into _currentLicense,
 * the status texts, the business-data lock and the enabled-printer cap. Online activate, validate
 * and deactivate save or delete the local license, then re-run local validation. HTTP server
 * events are marshaled onto the UI dispatcher, and LoadAsync runs the startup sequence that fills
 * all of this.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TicketPrinterAgent.Models;
using TicketPrinterAgent.Helpers;
using TicketPrinterAgent.Services;
using TicketPrinterAgent.Views.Dialogs;

namespace TicketPrinterAgent.ViewModels;

/// <summary>
/// View model for the main window. The config, printer, server and log services are injected; the
/// license, online-license and dialog services are built in the constructor, so every license check
/// in this class goes through one LicenseService instance.
/// </summary>
public class MainViewModel : BaseViewModel
{
    private readonly ConfigService _configService;
    private readonly PrinterService _printerService;
    private readonly HttpServerService _httpServerService;
    private readonly LogService _logService;
    private readonly LicenseService _licenseService;
    private readonly LicenseOnlineService _licenseOnlineService;
    private readonly DialogService _dialogService;
    /// <summary>
    /// Set only by the diagnostics event handler in the constructor, so it shows the count the HTTP
    /// service reports.
    /// </summary>
    private int _totalPrints;

    /// <summary>
    /// Last license applied by ApplyLicenseResult. It is null when no license was found or after a
    /// validation error. GetMaxAllowedPrinters and the online flags read it instead of
    /// revalidating.
    /// </summary>
    private LicenseInfo? _currentLicense;
    /// <summary>
    /// True when a license file was found, even an invalid one. It hides the test-license install
    /// buttons and allows local deletion.
    /// </summary>
    private bool _licenseExists;
    private bool _isLicenseValid;
    /// <summary>
    /// Cap on enabled printer profiles when no valid license is applied, or when a valid
    /// non-developer license reports MaxPrinters of zero or less. The two base profiles seeded by
    /// the migration fit inside it.
    /// </summary>
    private const int NoLicenseMaxPrinters = 2;
    /// <summary>
    /// Cap used whenever the current valid license is a developer license; that license's own
    /// MaxPrinters is ignored.
    /// </summary>
    private const int DeveloperMaxPrinters = 10;
    private bool _isBusinessConfigEnabled;
    private bool _isLogsBusy;
    private string? _selectedLogFile;
    /// <summary>
    /// Raised while LoadLogFilesAsync rebuilds LogFiles, so clearing and reselecting
    /// SelectedLogFile does not start reloads mid-rebuild; a single reload runs once the rebuild
    /// finishes.
    /// </summary>
    private bool _suppressLogAutoRefresh;
    /// <summary>
    /// Holds the pending search debounce. Each keystroke cancels the previous one, so only the last
    /// text typed within 300 ms triggers a read.
    /// </summary>
    private CancellationTokenSource? _logSearchDebounceCts;
    private AppConfig _config = new();
    /// <summary>
    /// Placeholder texts shown until the first diagnostics event. The handler in the constructor
    /// falls back to these same strings when a diagnostic field is blank.
    /// </summary>
    private string _lastPrintText = "Sin impresiones";
    private string _lastEndpointText = "-";
    private string _lastPrinterTargetText = "-";
    private string _lastPrinterNameText = "-";
    private string _lastTicketTypeText = "-";
    private string _lastFolioText = "-";
    private string _lastErrorText = "Sin errores";
    private string _machineIdText = "-";
    /// <summary>
    /// Initial license display before ValidateLicenseAsync runs during LoadAsync;
    /// ApplyLicenseResult replaces all of these values.
    /// </summary>
    private string _licenseStatusText = "SIN VALIDAR";
    private string _licenseMessageText = "La licencia aún no ha sido validada.";
    private string _licenseCustomerText = "-";
    private string _licenseTypeText = "-";
    private string _licenseExpiresText = "-";
    private string _licenseKeyText = "-";
    private string _businessConfigLockMessage = "Los datos del negocio se habilitan únicamente con una licencia comercial activa.";
    private Color _licenseStatusColor = (Color)ColorConverter.ConvertFromString("#f97316");
    private string _recentLogsText = "No hay logs cargados.";
    /// <summary>
    /// Starts at the first LogLineOptions entry; ResolveSelectedLogLines turns it into a line
    /// count.
    /// </summary>
    private string _selectedLogLineOption = "500";
    private string _logSearchText = string.Empty;
    private string _logStatusText = "Logs sin cargar.";
    private string _controllerStatusText = "INACTIVO";
    private Color _controllerStatusColor = (Color)ColorConverter.ConvertFromString("#ef4444");
    private string _lastRequestText = "Sin peticiones";
    private bool _isBusy;
    private PrinterProfile? _selectedPrinterProfile;

    public MainViewModel(
        ConfigService configService,
        PrinterService printerService,
        HttpServerService httpServerService,
        LogService logService)
    {
        _configService = configService;
        _printerService = printerService;
        _httpServerService = httpServerService;
        _logService = logService;
        // The license service gets its own fingerprint service but shares the injected log
        // service, so its entries go through the same LogService that the log viewer reads.
        _licenseService = new LicenseService(new MachineFingerprintService(), _logService);
        _licenseOnlineService = new LicenseOnlineService();
        _dialogService = new DialogService();

        Printers = new ObservableCollection<string>();
        PrinterProfiles = new ObservableCollection<PrinterProfile>();
        LogFiles = new ObservableCollection<string>();
        LogLineOptions = new ObservableCollection<string> { "500", "1000", "2000", "Todo" };

        LoadCommand = new RelayCommand(async _ => await LoadAsync());


        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        RefreshPrintersCommand = new RelayCommand(_ => LoadPrinters());
        SelectLogoCommand = new RelayCommand(async _ => await SelectLogoAsync());

        StartServerCommand = new RelayCommand(async _ => await StartServerAsync());
        StopServerCommand = new RelayCommand(async _ => await StopServerAsync());
        PrintTestCommand = new RelayCommand(async _ => await PrintTestAsync());
        OpenLogsFolderCommand = new RelayCommand(async _ => await OpenLogsFolderAsync());
        RefreshLogsCommand = new RelayCommand(async _ => await LoadLogFilesAsync(selectLatest: false));
        ClearLogsCommand = new RelayCommand(async _ => await ClearLogsAsync());
        ClearLogSearchCommand = new RelayCommand(async _ => await ClearLogSearchAsync());
        ValidateLicenseCommand = new RelayCommand(async _ => await ValidateLicenseAsync());
        InstallDeveloperLicenseCommand = new RelayCommand(async _ => await InstallDeveloperLicenseAsync());
        InstallCommercialTestLicenseCommand = new RelayCommand(async _ => await InstallCommercialTestLicenseAsync());
        CopyMachineIdCommand = new RelayCommand(async _ => await CopyMachineIdAsync());
        DeleteLicenseCommand = new RelayCommand(async _ => await DeleteLicenseAsync());
        ActivateOnlineLicenseCommand = new RelayCommand(async _ => await ActivateOnlineLicenseAsync());
        ValidateOnlineLicenseCommand = new RelayCommand(async _ => await ValidateOnlineLicenseAsync());
        DeactivateOnlineLicenseCommand = new RelayCommand(async _ => await DeactivateOnlineLicenseAsync());
        AddPrinterProfileCommand = new RelayCommand(async _ => await AddPrinterProfileAsync());
        EditPrinterProfileCommand = new RelayCommand(async _ => await EditPrinterProfileAsync());
        DeletePrinterProfileCommand = new RelayCommand(async _ => await DeletePrinterProfileAsync());
        TestPrinterProfileCommand = new RelayCommand(async _ => await TestPrinterProfileAsync());

        // Handlers marshal through Dispatcher.Invoke, so bound properties change only on the UI
        // thread whichever thread raises the event. Invoke blocks the raising thread until the
        // update finishes.
        _httpServerService.OnRequestReceived += date =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LastRequestText = date.ToString("yyyy-MM-dd HH:mm:ss");
            });
        };

        // Mirrors server state changes into the status badge. StartServerAsync and StopServerAsync
        // also set the badge directly, and both paths set the same state.
        _httpServerService.OnServerStateChanged += isRunning =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (isRunning)
                    SetStatusActive();
                else
                    SetStatusInactive();
            });
        };

        _httpServerService.OnDiagnosticsChanged += diagnostics =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // A blank diagnostic field falls back to the placeholder the field started with.
                // For example, an empty LastError shows "Sin errores" and an empty LastFolio shows
                // "-".
                LastPrintText = diagnostics.LastPrintAt.HasValue
                    ? diagnostics.LastPrintAt.Value.ToString("yyyy-MM-dd HH:mm:ss")
                    : "Sin impresiones";

                LastEndpointText = string.IsNullOrWhiteSpace(diagnostics.LastEndpoint) ? "-" : diagnostics.LastEndpoint;
                LastPrinterTargetText = string.IsNullOrWhiteSpace(diagnostics.LastPrinterTarget) ? "-" : diagnostics.LastPrinterTarget;
                LastPrinterNameText = string.IsNullOrWhiteSpace(diagnostics.LastPrinterName) ? "-" : diagnostics.LastPrinterName;
                LastTicketTypeText = string.IsNullOrWhiteSpace(diagnostics.LastTicketType) ? "-" : diagnostics.LastTicketType;
                LastFolioText = string.IsNullOrWhiteSpace(diagnostics.LastFolio) ? "-" : diagnostics.LastFolio;
                LastErrorText = string.IsNullOrWhiteSpace(diagnostics.LastError) ? "Sin errores" : diagnostics.LastError;
                TotalPrints = diagnostics.TotalPrints;
            });
        };
    }

    public ObservableCollection<string> Printers { get; }
    public ObservableCollection<PrinterProfile> PrinterProfiles { get; }
    public ObservableCollection<string> LogFiles { get; }
    public ObservableCollection<string> LogLineOptions { get; }

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RefreshPrintersCommand { get; }
    public ICommand SelectLogoCommand { get; }
    public ICommand StartServerCommand { get; }
    public ICommand StopServerCommand { get; }
    public ICommand PrintTestCommand { get; }
    public ICommand OpenLogsFolderCommand { get; }
    public ICommand RefreshLogsCommand { get; }
    public ICommand ClearLogsCommand { get; }
    public ICommand ClearLogSearchCommand { get; }
    public ICommand ValidateLicenseCommand { get; }
    public ICommand InstallDeveloperLicenseCommand { get; }
    public ICommand InstallCommercialTestLicenseCommand { get; }
    public ICommand CopyMachineIdCommand { get; }
    public ICommand DeleteLicenseCommand { get; }
    public ICommand ActivateOnlineLicenseCommand { get; }
    public ICommand ValidateOnlineLicenseCommand { get; }
    public ICommand DeactivateOnlineLicenseCommand { get; }
    public ICommand AddPrinterProfileCommand { get; }
    public ICommand EditPrinterProfileCommand { get; }
    public ICommand DeletePrinterProfileCommand { get; }
    public ICommand TestPrinterProfileCommand { get; }

    /// <summary>
    /// Replacing Config notifies only "Config". The wrapper properties below read through it, so
    /// LoadAsync raises their notifications by hand after swapping the object.
    /// </summary>
    public AppConfig Config
    {
        get => _config;
        set => SetProperty(ref _config, value);
    }

    public PrinterProfile? SelectedPrinterProfile
    {
        get => _selectedPrinterProfile;
        set => SetProperty(ref _selectedPrinterProfile, value);
    }

    public bool IsBusinessConfigEnabled
    {
        get => _isBusinessConfigEnabled;
        set => SetProperty(ref _isBusinessConfigEnabled, value);
    }

    public string BusinessConfigLockMessage
    {
        get => _businessConfigLockMessage;
        set => SetProperty(ref _businessConfigLockMessage, value);
    }

    /// <summary>
    /// Business-header fields are editable only while IsBusinessConfigEnabled holds; otherwise the
    /// assignment is ignored and nothing is saved. On success the setter notifies both the wrapper
    /// and Config, then starts SaveAsync without awaiting it, so write errors only reach the log.
    /// </summary>
    public string BusinessName
    {
        get => Config.BusinessName;
        set
        {
            if (!IsBusinessConfigEnabled)
                return;

            Config.BusinessName = value;
            OnPropertyChanged(nameof(BusinessName));
            OnPropertyChanged(nameof(Config));
            _ = SaveAsync();
        }
    }

    /// <summary>
    /// Same license gate and save pattern as BusinessName.
    /// </summary>
    public string Address
    {
        get => Config.Address;
        set
        {
            if (!IsBusinessConfigEnabled)
                return;

            Config.Address = value;
            OnPropertyChanged(nameof(Address));
            OnPropertyChanged(nameof(Config));
            _ = SaveAsync();
        }
    }

    public string Phone
    {
        get => Config.Phone;
        set
        {
            if (!IsBusinessConfigEnabled)
                return;

            Config.Phone = value;
            OnPropertyChanged(nameof(Phone));
            OnPropertyChanged(nameof(Config));
            _ = SaveAsync();
        }
    }

    public string FooterMessage
    {
        get => Config.FooterMessage;
        set
        {
            if (!IsBusinessConfigEnabled)
                return;

            Config.FooterMessage = value;
            OnPropertyChanged(nameof(FooterMessage));
            OnPropertyChanged(nameof(Config));
            _ = SaveAsync();
        }
    }

    /// <summary>
    /// TicketWidth is stored as text and has the same license gate as the other header fields.
    /// </summary>
    public string TicketWidth
    {
        get => Config.TicketWidth;
        set
        {
            if (!IsBusinessConfigEnabled)
                return;

            Config.TicketWidth = value;
            OnPropertyChanged(nameof(TicketWidth));
            OnPropertyChanged(nameof(Config));
            _ = SaveAsync();
        }
    }

    /// <summary>
    /// SelectLogoAsync also assigns this. It checks the same lock first and shows a dialog instead
    /// of silently ignoring the value.
    /// </summary>
    public string LogoPath
    {
        get => Config.LogoPath;
        set
        {
            if (!IsBusinessConfigEnabled)
                return;

            Config.LogoPath = value;
            OnPropertyChanged(nameof(LogoPath));
            OnPropertyChanged(nameof(Config));
            _ = SaveAsync();
        }
    }

    /// <summary>
    /// Printer and token settings are not license-gated and do not notify Config. CashPrinter and
    /// KitchenPrinter are overwritten from the caja and cocina profiles every time
    /// SavePrinterProfilesAsync runs, so edits here last only until the next profile save.
    /// </summary>
    public string CashPrinter
    {
        get => Config.CashPrinter;
        set
        {
            Config.CashPrinter = value;
            OnPropertyChanged(nameof(CashPrinter));
            _ = SaveAsync();
        }
    }

    public string KitchenPrinter
    {
        get => Config.KitchenPrinter;
        set
        {
            Config.KitchenPrinter = value;
            OnPropertyChanged(nameof(KitchenPrinter));
            _ = SaveAsync();
        }
    }

    /// <summary>
    /// LoadAsync passes Config through EnsureTokenAsync before this is first read. Edits here are
    /// saved at once with no further checks.
    /// </summary>
    public string AgentToken
    {
        get => Config.AgentToken;
        set
        {
            Config.AgentToken = value;
            OnPropertyChanged(nameof(AgentToken));
            _ = SaveAsync();
        }
    }

    public bool RequireAgentToken
    {
        get => Config.RequireAgentToken;
        set
        {
            Config.RequireAgentToken = value;
            OnPropertyChanged(nameof(RequireAgentToken));
            _ = SaveAsync();
        }
    }

    public string MachineIdText
    {
        get => _machineIdText;
        set => SetProperty(ref _machineIdText, value);
    }

    public string LicenseStatusText
    {
        get => _licenseStatusText;
        set => SetProperty(ref _licenseStatusText, value);
    }

    public Color LicenseStatusColor
    {
        get => _licenseStatusColor;
        set => SetProperty(ref _licenseStatusColor, value);
    }

    public string LicenseMessageText
    {
        get => _licenseMessageText;
        set => SetProperty(ref _licenseMessageText, value);
    }

    public string LicenseCustomerText
    {
        get => _licenseCustomerText;
        set => SetProperty(ref _licenseCustomerText, value);
    }

    public string LicenseTypeText
    {
        get => _licenseTypeText;
        set => SetProperty(ref _licenseTypeText, value);
    }

    public string LicenseExpiresText
    {
        get => _licenseExpiresText;
        set => SetProperty(ref _licenseExpiresText, value);
    }

    public string LicenseKeyText
    {
        get => _licenseKeyText;
        set => SetProperty(ref _licenseKeyText, value);
    }

    public bool IsLicenseValid
    {
        get => _isLicenseValid;
        set => SetProperty(ref _isLicenseValid, value);
    }

    public bool IsDevelopmentMode => false;

    /// <summary>
    /// An applied license counts as online only when it is valid and its Metadata carries source
    /// "license-backend"; locally installed test licenses do not qualify.
    /// </summary>
    public bool IsOnlineLicenseActive => IsLicenseValid && IsBackendLicense(_currentLicense);

    /// <summary>
    /// Commercial here means any valid non-developer license, including the local commercial demo
    /// license.
    /// </summary>
    public bool HasActiveCommercialLicense => IsLicenseValid && _currentLicense is not null && !_currentLicense.IsDeveloperLicense;

    public bool HasActiveDeveloperLicense => IsLicenseValid && _currentLicense is not null && _currentLicense.IsDeveloperLicense;

    /// <summary>
    /// These computed flags have no backing field, so bindings see changes only when
    /// RefreshOnlineLicenseButtonStates raises their names. Any new flag added here must be added
    /// there too.
    /// </summary>
    public bool CanInstallTestLicense => !_licenseExists;

    public bool IsDeveloperLicenseButtonVisible => !_licenseExists;

    public bool IsOnlineActivateEnabled => !HasActiveCommercialLicense;
    /// <summary>
    /// Online validation is possible with a typed key or, with no typed key, through the key of the
    /// active online license (see GetEffectiveOnlineLicenseKey).
    /// </summary>
    public bool IsOnlineValidateEnabled => !string.IsNullOrWhiteSpace(OnlineLicenseKey) || IsOnlineLicenseActive;
    public bool IsOnlineDeactivateVisible => IsOnlineLicenseActive;
    /// <summary>
    /// An active online license is removed through DeactivateOnlineLicenseAsync so the backend
    /// frees the activation. An online license that is no longer valid can still be deleted
    /// locally.
    /// </summary>
    public bool IsLocalLicenseDeleteVisible => _licenseExists && !IsOnlineLicenseActive;

    public string OnlineLicenseApiUrl => Config.OnlineLicenseApiUrl;

    /// <summary>
    /// Not license-gated. Besides saving, it refreshes the button states, because
    /// IsOnlineValidateEnabled depends on whether a key is typed.
    /// </summary>
    public string OnlineLicenseKey
    {
        get => Config.OnlineLicenseKey;
        set
        {
            Config.OnlineLicenseKey = value;
            OnPropertyChanged(nameof(OnlineLicenseKey));
            OnPropertyChanged(nameof(Config));
            RefreshOnlineLicenseButtonStates();
            _ = SaveAsync();
        }
    }

    public string ControllerStatusText
    {
        get => _controllerStatusText;
        set => SetProperty(ref _controllerStatusText, value);
    }

    public Color ControllerStatusColor
    {
        get => _controllerStatusColor;
        set => SetProperty(ref _controllerStatusColor, value);
    }

    public string LastRequestText
    {
        get => _lastRequestText;
        set => SetProperty(ref _lastRequestText, value);
    }

    /// <summary>
    /// Set only by LoadAsync, and held for the whole startup sequence.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public string LastPrintText
    {
        get => _lastPrintText;
        set => SetProperty(ref _lastPrintText, value);
    }

    public string LastEndpointText
    {
        get => _lastEndpointText;
        set => SetProperty(ref _lastEndpointText, value);
    }

    public string LastPrinterTargetText
    {
        get => _lastPrinterTargetText;
        set => SetProperty(ref _lastPrinterTargetText, value);
    }

    public string LastPrinterNameText
    {
        get => _lastPrinterNameText;
        set => SetProperty(ref _lastPrinterNameText, value);
    }

    public string LastTicketTypeText
    {
        get => _lastTicketTypeText;
        set => SetProperty(ref _lastTicketTypeText, value);
    }

    public string LastFolioText
    {
        get => _lastFolioText;
        set => SetProperty(ref _lastFolioText, value);
    }

    public string LastErrorText
    {
        get => _lastErrorText;
        set => SetProperty(ref _lastErrorText, value);
    }

    public int TotalPrints
    {
        get => _totalPrints;
        set => SetProperty(ref _totalPrints, value);
    }

    public string RecentLogsText
    {
        get => _recentLogsText;
        set => SetProperty(ref _recentLogsText, value);
    }

    public bool IsLogsBusy
    {
        get => _isLogsBusy;
        set => SetProperty(ref _isLogsBusy, value);
    }

    /// <summary>
    /// A real change starts a log reload unless LoadLogFilesAsync is rebuilding the list. The
    /// reload is not awaited and is dropped if another one is already running.
    /// </summary>
    public string? SelectedLogFile
    {
        get => _selectedLogFile;
        set
        {
            if (SetProperty(ref _selectedLogFile, value) && !_suppressLogAutoRefresh)
                _ = RefreshLogsAsync();
        }
    }

    /// <summary>
    /// Same pattern as SelectedLogFile; ResolveSelectedLogLines parses the value later.
    /// </summary>
    public string SelectedLogLineOption
    {
        get => _selectedLogLineOption;
        set
        {
            if (SetProperty(ref _selectedLogLineOption, value) && !_suppressLogAutoRefresh)
                _ = RefreshLogsAsync();
        }
    }

    /// <summary>
    /// Typing schedules a debounced reload instead of reading the file on every keystroke.
    /// </summary>
    public string LogSearchText
    {
        get => _logSearchText;
        set
        {
            if (SetProperty(ref _logSearchText, value))
                _ = DebouncedRefreshLogsAsync();
        }
    }

    public string LogStatusText
    {
        get => _logStatusText;
        set => SetProperty(ref _logStatusText, value);
    }

    /// <summary>
    /// Startup sequence, where order matters. Config and token load before anything reads Config.
    /// Local license validation comes before the online check, because
    /// ValidateOnlineLicenseOnStartupAsync skips unless IsOnlineLicenseActive, which needs
    /// _currentLicense. The server starts last. An exception at any step skips the remaining steps,
    /// including the server start, and shows one error dialog.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            Config = await _configService.LoadAsync();
            Config = await _configService.EnsureTokenAsync(Config);

            // The wrappers read Config, so they must be renotified after the swap for bindings to
            // show the loaded values.
            OnPropertyChanged(nameof(BusinessName));
            OnPropertyChanged(nameof(Address));
            OnPropertyChanged(nameof(Phone));
            OnPropertyChanged(nameof(FooterMessage));
            OnPropertyChanged(nameof(TicketWidth));
            OnPropertyChanged(nameof(CashPrinter));
            OnPropertyChanged(nameof(KitchenPrinter));
            OnPropertyChanged(nameof(LogoPath));
            OnPropertyChanged(nameof(Config));
            OnPropertyChanged(nameof(AgentToken));
            OnPropertyChanged(nameof(RequireAgentToken));
            OnPropertyChanged(nameof(OnlineLicenseApiUrl));
            OnPropertyChanged(nameof(OnlineLicenseKey));

            LoadPrinters();
            // When the saved list is empty, seeds the caja and cocina profiles from the legacy
            // CashPrinter and KitchenPrinter fields; otherwise it only fills the UI list.
            await EnsurePrinterProfilesMigratedAsync();
            await LoadLogFilesAsync(selectLatest: true);
            await ValidateLicenseAsync();
            await ValidateOnlineLicenseOnStartupAsync();

            // StartServerAsync catches its own failures, so a start failure shows its own dialog
            // and does not reach the catch below.
            if (Config.StartServerOnLaunch)
            {
                await StartServerAsync();
            }
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error cargando configuración", ex);
            // Reloading the log list makes the error entry just written visible in the viewer.
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error",
                "Ocurrió un problema cargando la configuración inicial.",
                ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Write errors are caught and logged instead of thrown. Flows that need the file written
    /// before they continue await this method or ConfigService.SaveAsync directly, rather than
    /// relying on the setters.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            await _configService.SaveAsync(Config);
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error guardando configuración", ex);
            await LoadLogFilesAsync(selectLatest: false);
        }
    }

    /// <summary>
    /// Rebuilds the printer names offered by the profile dialogs from the installed printers;
    /// existing profiles are not checked against this list.
    /// </summary>
    private void LoadPrinters()
    {
        Printers.Clear();
        var printers = _printerService.GetInstalledPrinters();
        foreach (var printer in printers)
        {
            Printers.Add(printer);
        }
    }

    /// <summary>
    /// One-time migration. A non-empty profile list is left as is; otherwise two base profiles are
    /// built from the legacy fields. Example: CashPrinter "Printer A" and an empty KitchenPrinter
    /// give an enabled caja/VENTA profile and a disabled cocina/COCINA one. The printer limit is
    /// not checked here.
    /// </summary>
    private async Task EnsurePrinterProfilesMigratedAsync()
    {
        // Covers a Config whose profile list is null, so the migration has a list to add to.
        Config.PrinterProfiles ??= new List<PrinterProfile>();

        if (Config.PrinterProfiles.Count > 0)
        {
            LoadPrinterProfilesToUi();
            return;
        }

        Config.PrinterProfiles.Add(new PrinterProfile
        {
            Id = "caja",
            DisplayName = "Caja",
            PrinterName = Config.CashPrinter,
            TicketType = "VENTA",
            Enabled = !string.IsNullOrWhiteSpace(Config.CashPrinter)
        });

        Config.PrinterProfiles.Add(new PrinterProfile
        {
            Id = "cocina",
            DisplayName = "Cocina",
            PrinterName = Config.KitchenPrinter,
            TicketType = "COCINA",
            Enabled = !string.IsNullOrWhiteSpace(Config.KitchenPrinter)
        });

        LoadPrinterProfilesToUi();
        await SaveAsync();
    }

    /// <summary>
    /// Fills the UI list with copies sorted by DisplayName. Editing a row therefore does not touch
    /// Config.PrinterProfiles until SavePrinterProfilesAsync copies the rows back.
    /// </summary>
    private void LoadPrinterProfilesToUi()
    {
        PrinterProfiles.Clear();

        if (Config.PrinterProfiles is null)
            return;

        foreach (var profile in Config.PrinterProfiles.OrderBy(x => x.DisplayName))
        {
            PrinterProfiles.Add(new PrinterProfile
            {
                Id = profile.Id,
                DisplayName = profile.DisplayName,
                PrinterName = profile.PrinterName,
                TicketType = profile.TicketType,
                Enabled = profile.Enabled
            });
        }
    }

    /// <summary>
    /// Rebuilds Config.PrinterProfiles from the UI rows with trimmed fields, normalized ids and
    /// upper-case ticket types. For example, Id "Barra 2" with TicketType " venta " becomes
    /// "barra-2" and "VENTA". The legacy printer fields are then derived from the result, the UI
    /// list is rebuilt from Config, and the config is saved and awaited.
    /// </summary>
    private async Task SavePrinterProfilesAsync()
    {
        Config.PrinterProfiles = PrinterProfiles
            .Select(profile => new PrinterProfile
            {
                Id = NormalizePrinterProfileId(profile.Id),
                DisplayName = profile.DisplayName.Trim(),
                PrinterName = profile.PrinterName.Trim(),
                TicketType = profile.TicketType.Trim().ToUpperInvariant(),
                Enabled = profile.Enabled
            })
            .OrderBy(profile => profile.DisplayName)
            .ToList();

        UpdateLegacyPrinterFieldsFromProfiles();
        LoadPrinterProfilesToUi();
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(CashPrinter));
        OnPropertyChanged(nameof(KitchenPrinter));

        await SaveAsync();
    }

    /// <summary>
    /// Keeps the older single-printer fields in step with the caja and cocina profiles, matched
    /// ignoring case; a missing profile leaves its field empty.
    /// </summary>
    private void UpdateLegacyPrinterFieldsFromProfiles()
    {
        var caja = Config.PrinterProfiles.FirstOrDefault(x => x.Id.Equals("caja", StringComparison.OrdinalIgnoreCase));
        var cocina = Config.PrinterProfiles.FirstOrDefault(x => x.Id.Equals("cocina", StringComparison.OrdinalIgnoreCase));

        Config.CashPrinter = caja?.PrinterName ?? string.Empty;
        Config.KitchenPrinter = cocina?.PrinterName ?? string.Empty;
    }

    /// <summary>
    /// Turns a label into an HTTP route segment. It trims and lowercases the label, maps the
    /// accented vowels and ñ to plain letters, and turns spaces into hyphens. It then drops
    /// anything that is not a letter, digit, hyphen or underscore. "Bebidas Frías" gives
    /// "bebidas-frias" and "Barra #2" gives "barra-2". Other letters such as ü pass through
    /// unchanged. Blank input, or input made only of dropped symbols such as "###", gives an empty
    /// string.
    /// </summary>
    private static string NormalizePrinterProfileId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Trim().ToLowerInvariant()
            .Replace("á", "a")
            .Replace("é", "e")
            .Replace("í", "i")
            .Replace("ó", "o")
            .Replace("ú", "u")
            .Replace("ñ", "n")
            .Replace(" ", "-");

        return new string(normalized.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
    }

    /// <summary>
    /// Adds a profile from the dialog. The id is normalized before the duplicate check, so "Barra"
    /// and "barra" collide. The printer limit is checked before the row is added.
    /// </summary>
    private async Task AddPrinterProfileAsync()
    {
        var dialog = new PrinterProfileDialogWindow("Agregar impresora", Printers.ToList())
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
            return;

        var profile = dialog.Profile;
        if (profile is null)
            return;

        profile.Id = NormalizePrinterProfileId(profile.Id);
        // UI rows hold ids already normalized by an earlier save, so this comparison, which
        // ignores case, compares like with like.
        var duplicateId = PrinterProfiles.Any(x => x.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));
        if (duplicateId)
        {
            await _dialogService.ShowWarningAsync("Destino duplicado", $"Ya existe un perfil con el destino HTTP '{profile.Id}'.", "Usa un identificador diferente, por ejemplo barra, bebidas o parrilla.");
            return;
        }

        // With no original id, every enabled row counts toward the limit.
        if (WouldExceedActivePrinterLimit(profile, originalId: null))
        {
            await ShowPrinterLimitMessageAsync();
            return;
        }

        PrinterProfiles.Add(profile);
        await SavePrinterProfilesAsync();
        await _dialogService.ShowSuccessAsync("Impresora agregada", "El perfil de impresión fue agregado correctamente.", $"Destino HTTP: /print/{profile.Id}");
    }

    /// <summary>
    /// Edits go to a clone, so cancelling the dialog leaves the selected row untouched. The id is
    /// forced back to the original, which keeps the /print/{id} route stable; only the other fields
    /// are copied onto the row before saving.
    /// </summary>
    private async Task EditPrinterProfileAsync()
    {
        if (SelectedPrinterProfile is null)
        {
            await _dialogService.ShowWarningAsync("Selecciona una impresora", "Selecciona un perfil de impresión para editar.", "Puedes seleccionar una fila de la tabla de impresoras configuradas.");
            return;
        }

        var original = SelectedPrinterProfile;
        var clone = new PrinterProfile
        {
            Id = original.Id,
            DisplayName = original.DisplayName,
            PrinterName = original.PrinterName,
            TicketType = original.TicketType,
            Enabled = original.Enabled
        };

        var dialog = new PrinterProfileDialogWindow("Editar impresora", Printers.ToList(), clone)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
            return;

        var updated = dialog.Profile;
        if (updated is null)
            return;

        updated.Id = original.Id;

        // Passing the original id excludes this row from the count. Example: with a limit of 2 and
        // two enabled rows including this one, one other enabled row plus one equals 2, so the
        // edit is allowed.
        if (WouldExceedActivePrinterLimit(updated, originalId: original.Id))
        {
            await ShowPrinterLimitMessageAsync();
            return;
        }

        // SavePrinterProfilesAsync reads the UI rows, so the changes must land on the row object
        // itself, not on the clone.
        original.DisplayName = updated.DisplayName;
        original.PrinterName = updated.PrinterName;
        original.TicketType = updated.TicketType;
        original.Enabled = updated.Enabled;

        await SavePrinterProfilesAsync();
        await _dialogService.ShowSuccessAsync("Impresora actualizada", "El perfil de impresión fue actualizado correctamente.", $"Destino HTTP: /print/{updated.Id}");
    }

    /// <summary>
    /// The base caja and cocina profiles are refused because UpdateLegacyPrinterFieldsFromProfiles
    /// derives CashPrinter and KitchenPrinter from them. Any other profile needs a danger
    /// confirmation before it is removed.
    /// </summary>
    private async Task DeletePrinterProfileAsync()
    {
        if (SelectedPrinterProfile is null)
        {
            await _dialogService.ShowWarningAsync("Selecciona una impresora", "Selecciona un perfil de impresión para eliminar.", "Puedes seleccionar una fila de la tabla de impresoras configuradas.");
            return;
        }

        var profile = SelectedPrinterProfile;

        if (profile.Id.Equals("caja", StringComparison.OrdinalIgnoreCase) ||
            profile.Id.Equals("cocina", StringComparison.OrdinalIgnoreCase))
        {
            await _dialogService.ShowWarningAsync("Perfil base", "Los perfiles base caja y cocina no se eliminan.", "Puedes editarlos o desactivarlos si no los vas a utilizar.");
            return;
        }

        var confirmed = await _dialogService.ConfirmDangerAsync("Eliminar impresora", $"¿Seguro que deseas eliminar el perfil '{profile.DisplayName}'?", $"El endpoint /print/{profile.Id} dejará de funcionar si eliminas este perfil.", "Eliminar");

        if (!confirmed)
            return;

        PrinterProfiles.Remove(profile);
        await SavePrinterProfilesAsync();
        await _dialogService.ShowSuccessAsync("Impresora eliminada", "El perfil de impresión fue eliminado correctamente.", profile.DisplayName);
    }

    /// <summary>
    /// The license check runs first, so without an active license no selection or profile warning
    /// appears. The test ticket takes the profile's ticket type and records the target id and
    /// display name in Metadata before printing on the profile's printer.
    /// </summary>
    private async Task TestPrinterProfileAsync()
    {
        if (!await EnsureLocalLicenseAllowsPrintingAsync())
            return;

        if (SelectedPrinterProfile is null)
        {
            await _dialogService.ShowWarningAsync("Selecciona una impresora", "Selecciona un perfil de impresión para probar.", "Puedes seleccionar una fila de la tabla de impresoras configuradas.");
            return;
        }

        var profile = SelectedPrinterProfile;

        if (!profile.Enabled)
        {
            await _dialogService.ShowWarningAsync("Perfil inactivo", "Este perfil de impresión está inactivo.", "Actívalo antes de enviar una prueba de impresión.");
            return;
        }

        if (string.IsNullOrWhiteSpace(profile.PrinterName))
        {
            await _dialogService.ShowWarningAsync("Impresora requerida", "Este perfil no tiene una impresora física configurada.", "Edita el perfil y selecciona una impresora instalada.");
            return;
        }

        try
        {
            var ticket = CreateTestTicket();
            ticket.Tipo = profile.TicketType;
            ticket.Metadata ??= new Dictionary<string, string>();
            ticket.Metadata["printerTarget"] = profile.Id;
            ticket.Metadata["printerProfile"] = profile.DisplayName;

            await _logService.InfoAsync($"[TEST] Enviando prueba. Perfil={profile.Id}, Tipo={profile.TicketType}, Impresora={profile.PrinterName}");

            // Runs the synchronous print call on a thread-pool thread so the window stays
            // responsive. Its exceptions surface at this await and reach the catch below.
            await Task.Run(() => _printerService.PrintTicket(ticket, Config, profile.PrinterName));

            await _logService.InfoAsync($"[TEST] Ticket de prueba enviado desde perfil: {profile.Id}");
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowSuccessAsync(
                "Impresión enviada",
                "Ticket de prueba enviado correctamente.",
                $"Perfil: {profile.DisplayName}\nImpresora: {profile.PrinterName}");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error imprimiendo ticket por perfil", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error de impresión",
                "No se pudo imprimir el ticket de prueba.",
                ex.Message);
        }
    }

    /// <summary>
    /// Cap on enabled profiles. A valid developer license gives 10, another valid license gives its
    /// MaxPrinters when above zero, and everything else gives 2. Example: a valid commercial
    /// license with MaxPrinters 5 gives 5, one with MaxPrinters 0 gives 2, and an invalid license
    /// of any kind gives 2.
    /// </summary>
    private int GetMaxAllowedPrinters()
    {
        if (IsLicenseValid && _currentLicense is not null)
        {
            if (_currentLicense.IsDeveloperLicense)
                return DeveloperMaxPrinters;

            if (_currentLicense.MaxPrinters > 0)
                return _currentLicense.MaxPrinters;
        }

        return NoLicenseMaxPrinters;
    }

    /// <summary>
    /// A disabled profile never exceeds the limit. Otherwise the method counts the other enabled
    /// rows, skipping the row being edited, and adds one for the profile being saved. Example: with
    /// a limit of 2, adding an enabled profile while two rows are enabled gives 3 &gt; 2, so it is
    /// refused.
    /// </summary>
    private bool WouldExceedActivePrinterLimit(PrinterProfile profileToSave, string? originalId)
    {
        if (!profileToSave.Enabled)
            return false;

        var activeProfiles = PrinterProfiles.Count(profile => profile.Enabled && !profile.Id.Equals(originalId ?? string.Empty, StringComparison.OrdinalIgnoreCase));

        return (activeProfiles + 1) > GetMaxAllowedPrinters();
    }

    private async Task ShowPrinterLimitMessageAsync()
    {
        var max = GetMaxAllowedPrinters();

        // The developer wording applies only to a valid developer license; every other case points
        // the user to disabling a profile or upgrading the license.
        var detail = !IsLicenseValid || !(_currentLicense?.IsDeveloperLicense ?? false)
            ? "Desactiva otro perfil o actualiza tu licencia para permitir más impresoras."
            : "La licencia de desarrollador permite validar múltiples perfiles, pero mantiene un límite preventivo para pruebas.";

        await _dialogService.ShowWarningAsync("Límite de impresoras", $"Tu licencia permite máximo {max} impresora(s) activa(s).", detail);
    }

    /// <summary>
    /// Picks the profile for the generic test print. It prefers the enabled caja profile with a
    /// printer name, then the first enabled VENTA profile with a printer name, following the
    /// DisplayName order of the UI list. It returns null when neither exists.
    /// </summary>
    private PrinterProfile? GetDefaultCashProfile()
    {
        return PrinterProfiles.FirstOrDefault(x =>
                x.Id.Equals("caja", StringComparison.OrdinalIgnoreCase) &&
                x.Enabled &&
                !string.IsNullOrWhiteSpace(x.PrinterName))
            ?? PrinterProfiles.FirstOrDefault(x =>
                x.TicketType.Equals("VENTA", StringComparison.OrdinalIgnoreCase) &&
                x.Enabled &&
                !string.IsNullOrWhiteSpace(x.PrinterName));
    }

    /// <summary>
    /// Checks the lock up front so a locked user gets a dialog, then assigns through LogoPath,
    /// which saves the chosen path.
    /// </summary>
    private async Task SelectLogoAsync()
    {
        if (!IsBusinessConfigEnabled)
        {
            await _dialogService.ShowInfoAsync("Configuración bloqueada", "La edición del logo está disponible únicamente con una licencia comercial activa.", "Instala o activa una licencia comercial para habilitar la edición de los datos del negocio.");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "Imágenes|*.png;*.jpg;*.jpeg",
            Title = "Seleccionar logo"
        };

        if (dialog.ShowDialog() == true)
        {
            LogoPath = dialog.FileName;
        }
    }

    /// <summary>
    /// Starts the listener on the configured port. The badge is set here directly, and
    /// OnServerStateChanged can set it again to the same state. A failure sets the error badge and
    /// shows a dialog instead of propagating.
    /// </summary>
    private async Task StartServerAsync()
    {
        try
        {
            await _httpServerService.StartAsync(Config.HttpPort);
            SetStatusActive();

            await _logService.InfoAsync("Controlador iniciado desde la interfaz");
            await LoadLogFilesAsync(selectLatest: false);
        }
        catch (Exception ex)
        {
            SetStatusError();

            await _logService.ErrorAsync("Error iniciando controlador", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error al iniciar controlador",
                "No se pudo iniciar el controlador HTTP local.",
                ex.Message);
        }
    }

    /// <summary>
    /// Mirror of StartServerAsync for stopping; a failure shows the error badge, not the inactive
    /// one.
    /// </summary>
    private async Task StopServerAsync()
    {
        try
        {
            await _httpServerService.StopAsync();
            SetStatusInactive();

            await _logService.InfoAsync("Controlador detenido desde la interfaz");
            await LoadLogFilesAsync(selectLatest: false);
        }
        catch (Exception ex)
        {
            SetStatusError();

            await _logService.ErrorAsync("Error deteniendo controlador", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error al detener controlador",
                "No se pudo detener el controlador HTTP local.",
                ex.Message);
        }
    }

    /// <summary>
    /// Generic test print used by both the window and the tray. The license check runs inside the
    /// try, so a validation exception is logged and shown like a print error. The ticket uses
    /// GetDefaultCashProfile and that profile's ticket type.
    /// </summary>
    private async Task PrintTestAsync()
    {
        try
        {
            if (!await EnsureLocalLicenseAllowsPrintingAsync())
                return;

            var profile = GetDefaultCashProfile();

            if (profile is null)
            {
                await _dialogService.ShowWarningAsync(
                    "Impresora requerida",
                    "Selecciona primero una impresora de caja.",
                    "Configura un perfil activo con destino caja o tipo VENTA.");
                return;
            }

            var ticket = CreateTestTicket();
            ticket.Tipo = profile.TicketType;

            await Task.Run(() => _printerService.PrintTicket(ticket, Config, profile.PrinterName));

            await _logService.InfoAsync("Ticket de prueba impreso");
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowSuccessAsync(
                "Impresión correcta",
                "Ticket de prueba enviado correctamente.",
                $"Perfil: {profile.DisplayName}\nImpresora: {profile.PrinterName}");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error imprimiendo ticket de prueba", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error de impresión",
                "No se pudo imprimir el ticket de prueba.",
                ex.Message);
        }
    }

    /// <summary>
    /// Fixed sample ticket whose numbers add up: 2 x 85 = 170, plus 25 and 45, gives the 240
    /// subtotal and total with no discount. Callers overwrite Tipo with the target profile's ticket
    /// type; the footer comes from Config.
    /// </summary>
    public TicketRequest CreateTestTicket()
    {
        return new TicketRequest
        {
            Tipo = "PRUEBA",
            Folio = "TEST-0001",
            Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Cliente = "Cliente general",
            Mesa = "Mesa 1",
            Items = new List<TicketItem>
            {
                new() { Cantidad = 2, Nombre = "Hamburguesa clásica", Precio = 85, Total = 170 },
                new() { Cantidad = 1, Nombre = "Refresco", Precio = 25, Total = 25 },
                new() { Cantidad = 1, Nombre = "Papas fritas", Precio = 45, Total = 45 }
            },
            Subtotal = 240,
            Descuento = 0,
            Total = 240,
            MetodoPago = "Efectivo",
            Mensaje = Config.FooterMessage
        };
    }

    /// <summary>
    /// Tray entry points that reuse the same flows as the window commands, dialogs included.
    /// </summary>
    public async Task StartServerFromTrayAsync()
    {
        await StartServerAsync();
    }

    public async Task StopServerFromTrayAsync()
    {
        await StopServerAsync();
    }

    public async Task PrintTestFromTrayAsync()
    {
        await PrintTestAsync();
    }

    /// <summary>
    /// Reloads the file list, then the selected file's text. Auto-refresh is suppressed and
    /// IsLogsBusy is set while the list is rebuilt. The single RefreshLogsAsync call therefore sits
    /// after the finally, once both flags are cleared; inside the try it would return at once
    /// because of the busy flag. With no files the method returns from the try, so the placeholder
    /// texts set there are not overwritten.
    /// </summary>
    private async Task LoadLogFilesAsync(bool selectLatest)
    {
        try
        {
            IsLogsBusy = true;
            _suppressLogAutoRefresh = true;

            var files = await _logService.GetLogFileNamesAsync();

            LogFiles.Clear();
            foreach (var file in files)
            {
                LogFiles.Add(file);
            }

            if (LogFiles.Count == 0)
            {
                SelectedLogFile = null;
                RecentLogsText = "No hay archivos de log todavía.";
                LogStatusText = "Sin archivos de log.";
                return;
            }

            // Keeps the current selection unless the caller asks for the latest or the selected
            // file is gone. Otherwise it picks LogFiles[0], the first name LogService returned.
            if (selectLatest || string.IsNullOrWhiteSpace(SelectedLogFile) || !LogFiles.Contains(SelectedLogFile))
            {
                SelectedLogFile = LogFiles[0];
            }
        }
        catch (Exception ex)
        {
            RecentLogsText = $"No se pudieron cargar los archivos de log.{Environment.NewLine}{ex.Message}";
            LogStatusText = "Error cargando archivos de log.";
        }
        finally
        {
            _suppressLogAutoRefresh = false;
            IsLogsBusy = false;
        }

        await RefreshLogsAsync();
    }

    /// <summary>
    /// Each call cancels the previous pending delay and owns a new token source. Example: typing
    /// "err" quickly starts three delays; the first two are cancelled, and only the third reaches
    /// RefreshLogsAsync, 300 ms after the last keystroke.
    /// </summary>
    private async Task DebouncedRefreshLogsAsync()
    {
        _logSearchDebounceCts?.Cancel();
        var cts = new CancellationTokenSource();
        _logSearchDebounceCts = cts;

        try
        {
            await Task.Delay(300, cts.Token);
            // Covers a cancellation that arrives after the delay has completed but before this
            // continuation runs.
            if (!cts.Token.IsCancellationRequested)
                await RefreshLogsAsync();
        }
        catch (TaskCanceledException)
        {
            // Debounce cancelado por nueva escritura — normal
        }
    }

    /// <summary>
    /// Reads the selected file with the chosen line count and search filter. The IsLogsBusy check
    /// drops overlapping calls instead of queuing them, so a refresh requested while another runs
    /// is lost. Example status: "app.log | Últimas 500 líneas | Filtro: error".
    /// </summary>
    private async Task RefreshLogsAsync()
    {
        if (IsLogsBusy)
            return;

        try
        {
            IsLogsBusy = true;

            if (string.IsNullOrWhiteSpace(SelectedLogFile))
            {
                RecentLogsText = "Selecciona un archivo de log.";
                LogStatusText = "Sin archivo seleccionado.";
                return;
            }

            var maxLines = ResolveSelectedLogLines();
            RecentLogsText = await _logService.GetLogTextAsync(SelectedLogFile, maxLines, LogSearchText);

            var linesText = maxLines.HasValue
                ? $"Últimas {maxLines.Value} líneas"
                : "Todo el archivo";

            var filterText = string.IsNullOrWhiteSpace(LogSearchText)
                ? "Sin filtro"
                : $"Filtro: {LogSearchText}";

            LogStatusText = $"{SelectedLogFile} | {linesText} | {filterText}";
        }
        catch (Exception ex)
        {
            RecentLogsText = $"No se pudieron cargar los logs.{Environment.NewLine}{ex.Message}";
            LogStatusText = "Error leyendo logs.";
        }
        finally
        {
            IsLogsBusy = false;
        }
    }

    private async Task OpenLogsFolderAsync()
    {
        try
        {
            await _logService.OpenLogsFolderAsync();
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error abriendo carpeta de logs", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error al abrir logs",
                "No se pudo abrir la carpeta de logs.",
                ex.Message);
        }
    }

    /// <summary>
    /// Empties the existing log files after confirmation. The confirmation texts are set after
    /// LoadLogFilesAsync so that they replace the freshly reloaded view.
    /// </summary>
    private async Task ClearLogsAsync()
    {
        var confirmed = await _dialogService.ConfirmDangerAsync(
            "Vaciar logs",
            "¿Seguro que deseas vaciar los logs?",
            "Esta acción eliminará el contenido de los archivos .log existentes, pero conservará los archivos en la carpeta.\n\nNo se eliminará la configuración, licencia ni impresoras.",
            "Vaciar logs");

        if (!confirmed)
        {
            return;
        }

        try
        {
            await _logService.ClearLogsAsync();
            await LoadLogFilesAsync(selectLatest: false);

            RecentLogsText = "Logs vaciados correctamente.";
            LogStatusText = "Logs vaciados.";

            await _dialogService.ShowSuccessAsync(
                "Logs vaciados",
                "Los logs fueron vaciados correctamente.",
                "Los archivos .log se conservaron, pero su contenido fue limpiado.");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error vaciando logs", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error al vaciar logs",
                "No se pudieron vaciar los logs.",
                ex.Message);
        }
    }

    /// <summary>
    /// Cancels any pending debounce and refreshes at once. Setting LogSearchText to empty still
    /// schedules its own debounced refresh through the setter.
    /// </summary>
    private async Task ClearLogSearchAsync()
    {
        _logSearchDebounceCts?.Cancel();
        LogSearchText = string.Empty;
        await RefreshLogsAsync();
    }

    private int? ResolveSelectedLogLines()
    {
        if (SelectedLogLineOption.Equals("Todo", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (int.TryParse(SelectedLogLineOption, out var lines))
        {
            return lines;
        }

        return 500;
    }

    /// <summary>
    /// Validates the local license file and applies the result to every license-dependent property.
    /// Any exception, including one from reading the machine id, leaves a locked state: no current
    /// license, not valid, business data locked, and the printer cap back at the no-license value.
    /// </summary>
    private async Task ValidateLicenseAsync()
    {
        try
        {
            MachineIdText = _licenseService.GetCurrentMachineId();

            var result = await _licenseService.ValidateAsync();

            ApplyLicenseResult(result);

            await _logService.InfoAsync(
                $"Validación de licencia: {result.Code} - {result.Message}");

            await LoadLogFilesAsync(selectLatest: false);
        }
        catch (Exception ex)
        {
            _currentLicense = null;
            _licenseExists = false;

            LicenseStatusText = "ERROR";
            LicenseMessageText = ex.Message;
            IsLicenseValid = false;
            LicenseStatusColor = (Color)ColorConverter.ConvertFromString("#ef4444");
            IsBusinessConfigEnabled = false;
            BusinessConfigLockMessage = "Error validando la licencia: los datos del negocio permanecen bloqueados.";
            RefreshOnlineLicenseButtonStates();

            await _logService.ErrorAsync("Error validando licencia desde la interfaz", ex);
            await LoadLogFilesAsync(selectLatest: false);
        }
    }

    /// <summary>
    /// Installs only when no license file exists at all, valid or not; otherwise the user is told
    /// to delete the existing one first. After installing, ValidateLicenseAsync applies the new
    /// license before the success dialog appears.
    /// </summary>
    private async Task InstallDeveloperLicenseAsync()
    {
        var currentValidation = await _licenseService.ValidateAsync();

        if (currentValidation.Exists)
        {
            var state = currentValidation.IsValid ? "activa" : "instalada pero no válida";

            await _dialogService.ShowInfoAsync(
                "Licencia existente",
                $"Ya existe una licencia {state} en este equipo.",
                "Elimina primero la licencia local si deseas instalar una licencia de desarrollador.");

            return;
        }

        var confirmed = await _dialogService.ConfirmAsync(
            "Instalar licencia de desarrollador",
            "¿Deseas instalar una licencia de prueba para este equipo?",
            "Esta licencia será útil para desarrollo y validaciones locales. Los datos del negocio seguirán bloqueados.",
            "Instalar");

        if (!confirmed)
        {
            return;
        }

        try
        {
            await _licenseService.InstallDevelopmentLicenseAsync(
                customerName: "Developer",
                customerEmail: "developer@test.local",
                validDays: 30);

            await ValidateLicenseAsync();

            await _dialogService.ShowSuccessAsync(
                "Licencia instalada",
                "Licencia de desarrollador instalada correctamente.",
                "Esta licencia es únicamente para pruebas locales.");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error instalando licencia de prueba", ex);

            await _dialogService.ShowErrorAsync(
                "Error instalando licencia",
                "No se pudo instalar la licencia de desarrollador.",
                ex.Message);
        }
    }

    /// <summary>
    /// Same existence rule as the developer install. After installing, revalidation applies the new
    /// license, and business data unlocks only if ApplyBusinessConfigLicensePolicy sees a valid
    /// non-developer license.
    /// </summary>
    private async Task InstallCommercialTestLicenseAsync()
    {
        var currentValidation = await _licenseService.ValidateAsync();

        if (currentValidation.Exists)
        {
            var state = currentValidation.IsValid ? "activa" : "instalada pero no válida";

            await _dialogService.ShowInfoAsync(
                "Licencia existente",
                $"Ya existe una licencia {state} en este equipo.",
                "No es posible instalar una licencia comercial demo mientras exista otra licencia local.");

            return;
        }

        var confirmed = await _dialogService.ConfirmAsync(
            "Instalar licencia comercial demo",
            "¿Deseas instalar una licencia comercial local de prueba?",
            "Esta licencia desbloqueará la edición de los datos del negocio únicamente para validar el flujo local. No debe usarse en producción.",
            "Instalar");

        if (!confirmed)
        {
            return;
        }

        try
        {
            await _licenseService.InstallCommercialTestLicenseAsync(
                customerName: "Cliente Comercial Demo",
                customerEmail: "cliente@demo.local",
                validDays: 365);

            await ValidateLicenseAsync();

            await _dialogService.ShowSuccessAsync(
                "Licencia comercial instalada",
                "Licencia comercial de prueba instalada correctamente.",
                "La configuración del negocio quedó habilitada para validar el flujo local.");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error instalando licencia comercial de prueba", ex);

            await _dialogService.ShowErrorAsync(
                "Error instalando licencia comercial",
                "No se pudo instalar la licencia comercial de prueba.",
                ex.Message);
        }
    }


    /// <summary>
    /// Backend-issued licenses are identified by Metadata["source"] equal to "license-backend",
    /// ignoring case; missing metadata or a missing key counts as local.
    /// </summary>
    private static bool IsBackendLicense(LicenseInfo? license)
    {
        return license is not null &&
               license.Metadata is not null &&
               license.Metadata.TryGetValue("source", out var source) &&
               source.Equals("license-backend", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Revalidates instead of trusting cached state. With no license, the UI is refreshed and the
    /// user is told so. A valid backend license is refused so its activation is freed through
    /// online deactivation. An invalid backend license, or any local one, is deleted after
    /// confirmation and the state is revalidated.
    /// </summary>
    private async Task DeleteLicenseAsync()
    {
        try
        {
            var validation = await _licenseService.ValidateAsync();

            if (validation.License is null)
            {
                ApplyLicenseResult(validation);
                await _dialogService.ShowInfoAsync(
                    "Sin licencia local",
                    "No hay una licencia local instalada para eliminar.",
                    "El archivo license.dat no existe o ya fue eliminado.");
                return;
            }

            if (validation.IsValid && IsBackendLicense(validation.License))
            {
                ApplyLicenseResult(validation);

                await _dialogService.ShowInfoAsync(
                    "Usa desactivar online",
                    "Esta licencia fue activada online.",
                    "Para quitarla correctamente debes usar el botón “Desactivar online”, ya que eso también libera la activación en el backend.");
                return;
            }

            var confirmed = await _dialogService.ConfirmDangerAsync(
                "Eliminar licencia local",
                "¿Seguro que deseas eliminar la licencia local?",
                "Esta acción solo elimina el archivo license.dat de este equipo. No afecta el backend.",
                "Eliminar");

            if (!confirmed)
                return;

            await _licenseService.DeleteAsync();
            await ValidateLicenseAsync();
            RefreshOnlineLicenseButtonStates();

            await _dialogService.ShowSuccessAsync(
                "Licencia eliminada",
                "Licencia local eliminada correctamente.",
                "La app quedó sin licencia local instalada.");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error eliminando licencia local", ex);
            await _dialogService.ShowErrorAsync(
                "Error eliminando licencia",
                "No se pudo eliminar la licencia local.",
                ex.Message);
        }
    }

    /// <summary>
    /// Activation sends the product id, trimmed key, machine id and client version. Only a response
    /// that IsOnlineResponseActive accepts is stored: its License is saved locally and
    /// ValidateLicenseAsync then applies it, which enables the online-only controls. Any other
    /// response goes to HandleOnlineLicenseRejectedAsync.
    /// </summary>
    private async Task ActivateOnlineLicenseAsync()
    {
        if (string.IsNullOrWhiteSpace(OnlineLicenseKey))
        {
            await _dialogService.ShowWarningAsync(
                "License Key requerida",
                "Ingresa la License Key.",
                "La License Key es necesaria para activar la licencia desde el backend.");
            return;
        }

        try
        {
            MachineIdText = _licenseService.GetCurrentMachineId();

            var request = new LicenseOnlineRequest
            {
                ProductId = "TICKET_PRINTER_AGENT",
                LicenseKey = OnlineLicenseKey.Trim(),
                MachineId = MachineIdText,
                ClientVersion = "1.0.0"
            };

            var response = await _licenseOnlineService.ActivateAsync(OnlineLicenseApiUrl, request);

            if (!IsOnlineResponseActive(response))
            {
                await HandleOnlineLicenseRejectedAsync(response, OnlineLicenseKey.Trim(), "Activación online fallida");
                return;
            }

            if (response.License is null)
            {
                await _logService.ErrorAsync("El backend respondió activación correcta, pero no devolvió información de licencia.", null);
                await _dialogService.ShowErrorAsync(
                    "Licencia no recibida",
                    "El backend respondió correctamente, pero no devolvió la información de la licencia.",
                    "No se pudo guardar la licencia local. Revisa la respuesta del endpoint de activación.");
                return;
            }

            await _licenseService.SaveAsync(response.License);

            await _logService.InfoAsync(
                $"Licencia activada online: {response.Code} - {response.Message}");

            await ValidateLicenseAsync();

            await _dialogService.ShowSuccessAsync(
                "Licencia activada",
                "Licencia activada correctamente desde el backend.",
                "La configuración comercial quedó habilitada para este equipo.");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error activando licencia online", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error de activación online",
                "No se pudo activar la licencia online.",
                ex.Message);
        }
    }

    /// <summary>
    /// Uses the typed key or the active online license's key. A successful answer replaces the
    /// local license with the server's copy; a rejection deletes the local license when the key
    /// matches it.
    /// </summary>
    private async Task ValidateOnlineLicenseAsync()
    {
        var licenseKey = GetEffectiveOnlineLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            await _dialogService.ShowWarningAsync(
                "License Key requerida",
                "Ingresa una License Key o activa primero una licencia online.",
                "La validación online necesita una licencia previamente activada o una License Key capturada.");
            return;
        }

        try
        {
            MachineIdText = _licenseService.GetCurrentMachineId();

            var request = new LicenseOnlineRequest
            {
                ProductId = "TICKET_PRINTER_AGENT",
                LicenseKey = licenseKey,
                MachineId = MachineIdText,
                ClientVersion = "1.0.0"
            };

            var response = await _licenseOnlineService.ValidateAsync(OnlineLicenseApiUrl, request);

            if (!IsOnlineResponseActive(response))
            {
                await HandleOnlineLicenseRejectedAsync(response, licenseKey, "Validación online fallida");
                return;
            }

            if (response.License is null)
            {
                await _logService.ErrorAsync("El backend respondió validación correcta, pero no devolvió información de licencia.", null);
                await _dialogService.ShowErrorAsync(
                    "Licencia no recibida",
                    "El backend validó la licencia, pero no devolvió la información actualizada.",
                    "No se pudo actualizar la licencia local. Revisa la respuesta del endpoint de validación.");
                return;
            }

            await _licenseService.SaveAsync(response.License);

            await _logService.InfoAsync(
                $"Licencia validada online: {response.Code} - {response.Message}");

            await ValidateLicenseAsync();

            await _dialogService.ShowSuccessAsync(
                "Licencia válida",
                "Licencia validada correctamente desde el backend.",
                "La licencia local fue actualizada con la información más reciente del servidor.");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error validando licencia online", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error de validación online",
                "No se pudo validar la licencia online.",
                ex.Message);
        }
    }

    /// <summary>
    /// Needs a key and an active online license. If the backend refuses, nothing changes locally.
    /// Only after Ok is the local license deleted, the stored key cleared and the state
    /// revalidated. Success here depends on response.Ok alone, unlike activation and validation,
    /// which also check the code and license.
    /// </summary>
    private async Task DeactivateOnlineLicenseAsync()
    {
        var licenseKey = GetEffectiveOnlineLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            await _dialogService.ShowWarningAsync(
                "License Key requerida",
                "No hay una License Key online para desactivar.",
                "Activa primero una licencia online o captura una License Key válida.");
            return;
        }

        if (!IsOnlineLicenseActive)
        {
            await _dialogService.ShowInfoAsync(
                "Desactivación online no disponible",
                "La licencia instalada no fue activada desde el backend online.",
                "Solo las licencias online pueden liberarse desde el servidor.");
            return;
        }

        var confirmed = await _dialogService.ConfirmDangerAsync(
            "Desactivar licencia online",
            "¿Seguro que deseas desactivar esta licencia en este equipo?",
            "Esto liberará la activación en el backend y eliminará la licencia local.",
            "Desactivar");

        if (!confirmed)
        {
            return;
        }

        try
        {
            MachineIdText = _licenseService.GetCurrentMachineId();

            var request = new LicenseOnlineRequest
            {
                ProductId = "TICKET_PRINTER_AGENT",
                LicenseKey = licenseKey,
                MachineId = MachineIdText,
                ClientVersion = "1.0.0"
            };

            var response = await _licenseOnlineService.DeactivateAsync(OnlineLicenseApiUrl, request);

            if (!response.Ok)
            {
                await _logService.InfoAsync(
                    $"Desactivación online fallida: {response.Code} - {response.Message}");

                await _dialogService.ShowWarningAsync(
                    $"Desactivación fallida: {response.Code}",
                    response.Message,
                    "La licencia no fue desactivada en el backend.");

                return;
            }

            await _licenseService.DeleteAsync();

            // The setter already starts a save, but this awaited save makes sure the cleared key
            // is written before revalidation.
            OnlineLicenseKey = string.Empty;
            await _configService.SaveAsync(Config);

            await _logService.InfoAsync(
                $"Licencia desactivada online: {response.Code} - {response.Message}");

            await ValidateLicenseAsync();
            RefreshOnlineLicenseButtonStates();

            await _dialogService.ShowSuccessAsync(
                "Licencia desactivada",
                "Licencia desactivada correctamente.",
                "La activación fue liberada en el backend y la licencia local fue eliminada.");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync("Error desactivando licencia online", ex);
            await LoadLogFilesAsync(selectLatest: false);

            await _dialogService.ShowErrorAsync(
                "Error de desactivación online",
                "No se pudo desactivar la licencia online.",
                ex.Message);
        }
    }

    /// <summary>
    /// Key used by online validation and deactivation. A typed key wins, trimmed. Otherwise the
    /// displayed key of an active online license is used, skipping the "-" placeholder. Otherwise
    /// the result is empty, which callers treat as missing.
    /// </summary>
    private string GetEffectiveOnlineLicenseKey()
    {
        if (!string.IsNullOrWhiteSpace(OnlineLicenseKey))
            return OnlineLicenseKey.Trim();

        if (IsOnlineLicenseActive && !string.IsNullOrWhiteSpace(LicenseKeyText) && LicenseKeyText != "-")
            return LicenseKeyText.Trim();

        return string.Empty;
    }

    /// <summary>
    /// Refuses the "-" placeholder, which stays until ValidateLicenseAsync or an online call reads
    /// the machine id.
    /// </summary>
    private async Task CopyMachineIdAsync()
    {
        if (string.IsNullOrWhiteSpace(MachineIdText) || MachineIdText == "-")
        {
            await _dialogService.ShowWarningAsync(
                "MachineId no disponible",
                "Todavía no hay un MachineId válido para copiar.",
                "Espera a que la licencia se valide o reinicia la aplicación.");
            return;
        }

        Clipboard.SetText(MachineIdText);

        await _dialogService.ShowSuccessAsync(
            "MachineId copiado",
            "El MachineId fue copiado al portapapeles.",
            MachineIdText);
    }

    /// <summary>
    /// The single place where a validation result becomes UI state. The status has three outcomes:
    /// valid gives ACTIVA, no license file gives SIN LICENCIA, and a file that fails validation
    /// gives NO VÁLIDA. Detail fields fall back to "-" without a license, and the business lock and
    /// button flags are refreshed on both paths.
    /// </summary>
    private void ApplyLicenseResult(LicenseValidationResult result)
    {
        _currentLicense = result.License;
        _licenseExists = result.Exists;
        IsLicenseValid = result.IsValid;
        LicenseMessageText = result.Message;

        if (result.IsValid)
        {
            LicenseStatusText = "ACTIVA";
            LicenseStatusColor = (Color)ColorConverter.ConvertFromString("#22c55e");
        }
        else if (!result.Exists)
        {
            LicenseStatusText = "SIN LICENCIA";
            LicenseStatusColor = (Color)ColorConverter.ConvertFromString("#f97316");
        }
        else
        {
            LicenseStatusText = "NO VÁLIDA";
            LicenseStatusColor = (Color)ColorConverter.ConvertFromString("#ef4444");
        }

        if (result.License is null)
        {
            LicenseCustomerText = "-";
            LicenseTypeText = "-";
            LicenseExpiresText = "-";
            LicenseKeyText = "-";
            ApplyBusinessConfigLicensePolicy(result);
            RefreshOnlineLicenseButtonStates();
            return;
        }

        LicenseCustomerText = result.License.DisplayName;
        LicenseTypeText = result.License.LicenseType;
        LicenseKeyText = result.License.LicenseKey;
        // A missing expiry is shown as perpetual; otherwise the expiry is converted to local time
        // before formatting.
        LicenseExpiresText = result.License.ExpiresAt.HasValue
            ? result.License.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : "Licencia Perpetua";

        ApplyBusinessConfigLicensePolicy(result);
        RefreshOnlineLicenseButtonStates();
    }


    /// <summary>
    /// Raises every computed license flag, since none of them has a setter of its own.
    /// </summary>
    private void RefreshOnlineLicenseButtonStates()
    {
        OnPropertyChanged(nameof(IsOnlineLicenseActive));
        OnPropertyChanged(nameof(IsOnlineActivateEnabled));
        OnPropertyChanged(nameof(IsOnlineValidateEnabled));
        OnPropertyChanged(nameof(IsOnlineDeactivateVisible));
        OnPropertyChanged(nameof(IsLocalLicenseDeleteVisible));
        OnPropertyChanged(nameof(HasActiveCommercialLicense));
        OnPropertyChanged(nameof(HasActiveDeveloperLicense));
        OnPropertyChanged(nameof(CanInstallTestLicense));
        OnPropertyChanged(nameof(IsDeveloperLicenseButtonVisible));
    }

    /// <summary>
    /// Business data unlocks only for a valid non-developer license. Lock messages are chosen in
    /// order: a developer license first, even when invalid; then no license file; then everything
    /// else as invalid or expired.
    /// </summary>
    private void ApplyBusinessConfigLicensePolicy(LicenseValidationResult result)
    {
        var canEditBusiness = result.IsValid &&
                              result.License is not null &&
                              !result.License.IsDeveloperLicense;

        IsBusinessConfigEnabled = canEditBusiness;

        if (canEditBusiness)
        {
            BusinessConfigLockMessage = "Configuración habilitada por licencia comercial activa.";
            return;
        }

        if (result.License?.IsDeveloperLicense == true)
        {
            BusinessConfigLockMessage = "Modo desarrollo: los datos del negocio están bloqueados. Se habilitarán con una licencia comercial activa.";
            return;
        }

        if (!result.Exists)
        {
            BusinessConfigLockMessage = "Sin licencia: los datos del negocio están bloqueados. Instala una licencia comercial para editarlos.";
            return;
        }

        BusinessConfigLockMessage = "Licencia no válida o vencida: los datos del negocio están bloqueados.";
    }

    private void SetStatusActive()
    {
        ControllerStatusText = "ACTIVO";
        ControllerStatusColor = (Color)ColorConverter.ConvertFromString("#22c55e");
    }

    private void SetStatusInactive()
    {
        ControllerStatusText = "INACTIVO";
        ControllerStatusColor = (Color)ColorConverter.ConvertFromString("#ef4444");
    }

    private void SetStatusError()
    {
        ControllerStatusText = "ERROR";
        ControllerStatusColor = (Color)ColorConverter.ConvertFromString("#f97316");
    }


    /// <summary>
    /// Turns a backend rejection into a title and a message. The code is trimmed and upper-cased
    /// before matching, so " license_expired " hits LICENSE_EXPIRED. A blank code becomes UNKNOWN,
    /// and blank server text becomes a generic line. Unrecognized codes keep the server text and
    /// append the normalized code.
    /// </summary>
    private static (string Title, string Message) BuildOnlineLicenseErrorMessage(string? code, string? serverMessage)
    {
        var normalizedCode = string.IsNullOrWhiteSpace(code)
            ? "UNKNOWN"
            : code.Trim().ToUpperInvariant();

        var detail = string.IsNullOrWhiteSpace(serverMessage)
            ? "El backend no devolvió un mensaje detallado."
            : serverMessage.Trim();

        return normalizedCode switch
        {
            "LICENSE_EXPIRED" => (
                "La licencia está vencida.",
                $"{detail}\n\nRenueva o actualiza la licencia, contacta a soporte."),

            "LICENSE_SUSPENDED" => (
                "La licencia está suspendida.",
                $"{detail}\n\nLa licencia fue pausada desde el panel administrativo, contacta a soporte."),

            "LICENSE_REVOKED" => (
                "La licencia fue revocada.",
                $"{detail}\n\nEsta licencia ya no puede utilizarse. Genera una nueva licencia si corresponde o contacta a soporte."),

            "MAX_ACTIVATIONS_REACHED" => (
                "La licencia ya está activada en otro equipo.",
                $"{detail}\n\nDesactiva la licencia online desde el equipo anterior para liberar la máquina."),

            "MACHINE_NOT_ACTIVATED" => (
                "Este equipo no está activado para esta licencia.",
                $"{detail}\n\nActiva la licencia online antes de validarla en este equipo."),

            "LICENSE_NOT_FOUND" => (
                "No se encontró la licencia.",
                $"{detail}\n\nVerifica que la License Key sea correcta."),

            "LICENSE_INACTIVE" => (
                "La licencia no está activa.",
                $"{detail}\n\nRevisa el estado de la licencia o contacta a Soporte."),

            _ => (
                "La licencia no pudo ser validada.",
                $"{detail}\n\nCódigo devuelto por el backend: {normalizedCode}")
        };
    }

    /// <summary>
    /// Active only when a license is present, its status is active according to LicenseService, and
    /// it is not expired. These are the same three conditions EnsureLocalLicenseAllowsPrintingAsync
    /// checks after IsValid.
    /// </summary>
    private static bool IsLicenseActiveForUse(LicenseInfo? license)
    {
        return license is not null &&
               LicenseService.IsActiveLicenseStatus(license.Status) &&
               !license.IsExpired;
    }

    /// <summary>
    /// Guards the rejection cleanup. Only a backend license whose key matches, ignoring case, is
    /// treated as the one rejected, so a failed attempt with another typed key leaves the installed
    /// license in place.
    /// </summary>
    private bool IsCurrentLocalOnlineLicenseKey(string licenseKey)
    {
        return _currentLicense is not null &&
               IsBackendLicense(_currentLicense) &&
               string.Equals(_currentLicense.LicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs the rejection. If it concerns the installed online license, the handler deletes that
    /// license, clears and saves the key, and revalidates, which drops to the no-license state. The
    /// dialog is optional so the startup check can run silently.
    /// </summary>
    private async Task HandleOnlineLicenseRejectedAsync(
        LicenseOnlineResponse response,
        string licenseKey,
        string operationTitle,
        bool showDialog = true)
    {
        await _logService.InfoAsync(
            $"{operationTitle}: licencia rechazada por backend. Code={response.Code}, Message={response.Message}");

        if (IsCurrentLocalOnlineLicenseKey(licenseKey))
        {
            await _licenseService.DeleteAsync();

            OnlineLicenseKey = string.Empty;
            await _configService.SaveAsync(Config);

            await ValidateLicenseAsync();
            RefreshOnlineLicenseButtonStates();
        }

        if (showDialog)
        {
            var (title, message) = BuildOnlineLicenseErrorMessage(response.Code, response.Message);

            await _dialogService.ShowWarningAsync(
                $"{operationTitle}: {response.Code}",
                title,
                $"{message}\n\nLa licencia local fue eliminada si correspondía a esta activación.");
        }
    }

    /// <summary>
    /// A response counts only when it is Ok, carries a License, and has the code ACTIVATED or
    /// VALID, ignoring case. An Ok response with any other code is handled as a rejection.
    /// </summary>
    private static bool IsOnlineResponseActive(LicenseOnlineResponse response)
    {
        return response.Ok &&
               response.License is not null &&
               (string.Equals(response.Code, "ACTIVATED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(response.Code, "VALID", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs during LoadAsync after local validation, and only for an active online license. A
    /// rejection removes the local license without a dialog. A network or other exception only
    /// writes a log entry, so startup continues with the local license.
    /// </summary>
    private async Task ValidateOnlineLicenseOnStartupAsync()
    {
        if (!IsOnlineLicenseActive)
        {
            return;
        }

        var licenseKey = GetEffectiveOnlineLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return;
        }

        try
        {
            MachineIdText = _licenseService.GetCurrentMachineId();

            var request = new LicenseOnlineRequest
            {
                ProductId = "TICKET_PRINTER_AGENT",
                LicenseKey = licenseKey,
                MachineId = MachineIdText,
                ClientVersion = "1.0.0"
            };

            var response = await _licenseOnlineService.ValidateAsync(OnlineLicenseApiUrl, request);

            if (!IsOnlineResponseActive(response))
            {
                await HandleOnlineLicenseRejectedAsync(
                    response,
                    licenseKey,
                    "Validación automática",
                    showDialog: false);
                return;
            }

            // IsOnlineResponseActive has already guaranteed that License is non-null here.
            await _licenseService.SaveAsync(response.License);
            await ValidateLicenseAsync();

            await _logService.InfoAsync(
                $"Licencia validada automáticamente al iniciar: {response.Code} - {response.Message}");
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync(
                "No se pudo validar licencia online al iniciar. Se conserva licencia local temporalmente.",
                ex);
        }
    }

    /// <summary>
    /// Revalidates from disk before every test print instead of trusting cached state. Success
    /// requires IsValid plus an active status and no expiry, and leaves the UI untouched. On
    /// failure the result is applied so the status panel shows why, then a warning is shown.
    /// </summary>
    private async Task<bool> EnsureLocalLicenseAllowsPrintingAsync()
    {
        var validation = await _licenseService.ValidateAsync();

        if (validation.IsValid &&
            validation.License is not null &&
            LicenseService.IsActiveLicenseStatus(validation.License.Status) &&
            !validation.License.IsExpired)
        {
            return true;
        }

        ApplyLicenseResult(validation);

        await _dialogService.ShowWarningAsync(
            "Licencia requerida",
            "No se puede imprimir porque la licencia no está activa.",
            "Activa una licencia válida o valida online nuevamente.");

        return false;
    }
}
