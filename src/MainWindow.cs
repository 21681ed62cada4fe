/*
 * A WPF launcher window that reads the chosen game folder, fetches a release manifest through a
 * Drive client, and installs, updates, repairs or launches the game. Button handlers go through
 * Primary or CheckForUpdates, which wrap their work in RunOperation. RunOperation owns the single
 * CancellationTokenSource kept in _operation, and Primary, SaveGameFolder, CheckForUpdates and
 * LaunchGame return early while it or a running game exists. Engine work runs on Task.Run and
 * reports back through ThrottledProgress to ReportProgress. The shared state fields are reset by
 * CheckForUpdates and read by UpdateUi and the CanPlay, CanInstallArchive and GameReady properties
 * to pick the primary button's label and whether it is enabled.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Welberia.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// A single client is shared by every DriveClient this window creates, and it is disposed in
    /// OnClosing once no operation is running.
    /// </summary>
    readonly HttpClient _http;
    readonly LauncherConfig _config;
    /// <summary>
    /// The current game folder: the configured default at first, then replaced by the saved
    /// preference on load and on save.
    /// </summary>
    string _installPath;
    /// <summary>
    /// The executable name chosen by LoadInstalled; CanPlay is simply whether this is non-null.
    /// </summary>
    string? _gameExecutable;
    InstalledRelease? _installed;
    ReleaseManifest? _remote;
    /// <summary>
    /// The result of the last engine.Check; it is null before a check, after a failed check, and
    /// after a successful Apply.
    /// </summary>
    UpdatePlan? _plan;
    /// <summary>
    /// Non-null only while RunOperation is running, so it serves both as the busy flag and as the
    /// handle that Cancel and OnClosing use.
    /// </summary>
    CancellationTokenSource? _operation;
    System.Diagnostics.Process? _game;
    /// <summary>
    /// This is set when the window is closed mid-operation, so that RunOperation's finally block
    /// can call Close again once the work has unwound.
    /// </summary>
    bool _closing;

    public MainWindow()
    {
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // HttpClient itself never times out a transfer; a cancellation that was not requested
            // through _operation is reported by RunOperation as Drive not responding.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        _config = LauncherConfig.Load();
        _installPath = _config.DefaultInstallPath;
        InitializeComponent();
        LauncherVersion.Text = $"Лаунчер {typeof(MainWindow).Assembly.GetName().Version?.ToString(3)}";
        var screen = SystemParameters.WorkArea;
        // The size limits are clamped to the work area so the window fits on small screens; for
        // example, with a 1280-wide work area and Width 1400, Width becomes 1260.
        MinWidth = Math.Min(MinWidth, screen.Width - 28);
        MinHeight = Math.Min(MinHeight, screen.Height - 28);
        Width = Math.Min(Width, screen.Width - 20);
        Height = Math.Min(Height, screen.Height - 20);
    }

    /// <summary>
    /// This is an async void event handler. If the preferences cannot be read, _installPath keeps
    /// the default set in the constructor and no update check runs.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            _installPath = LauncherPreferences.Load(
                _config.PreferencesPath, _config.DefaultInstallPath);
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or
                System.Text.Json.JsonException)
        {
            SetStatus("Не удалось прочитать папку игры.",
                "Укажите путь в настройках лаунчера.");
            UpdateUi();
            return;
        }
        await CheckForUpdates();
    }
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        // Closing during an operation is deferred: the close is cancelled, the work is cancelled,
        // and RunOperation's finally calls Close again when _operation is null, which reaches the
        // disposal below.
        if (_operation is not null)
        {
            eventArgs.Cancel = true;
            _closing = true;
            _operation.Cancel();
            return;
        }
        _game?.Dispose();
        _http.Dispose();
    }
    void Minimize(object sender, RoutedEventArgs eventArgs) =>
        WindowState = WindowState.Minimized;
    void Maximize(object sender, RoutedEventArgs eventArgs) =>
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    void CloseWindow(object sender, RoutedEventArgs eventArgs) => Close();

    void ToggleSettings(object sender, RoutedEventArgs eventArgs)
    {
        var show = SettingsView.Visibility != Visibility.Visible;
        if (show)
        {
            // The input is refilled only when the settings open, so unsaved edits are dropped the
            // next time the view is shown.
            InstallPathInput.Text = _installPath;
            SettingsError.Text = "";
        }
        ShowSettings(show);
    }

    void ShowSettings(bool show)
    {
        SettingsView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        GameView.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        SettingsLabel.Text = show ? "К игре" : "Настройки";
    }

    void BrowseGameFolder(object sender, RoutedEventArgs eventArgs)
    {
        // Surrounding quotes are trimmed, so a pasted quoted path still works; the same trimming
        // is used in OpenGameFolder and SaveGameFolder.
        var current = InstallPathInput.Text.Trim().Trim('"');
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Выберите папку игры",
            Multiselect = false
        };
        // An initial directory is only set when the typed path exists.
        if (Directory.Exists(current))
        {
            dialog.InitialDirectory = current;
        }
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        InstallPathInput.Text = dialog.FolderName;
        SettingsError.Text = "";
    }

    void UseDefaultGameFolder(object sender, RoutedEventArgs eventArgs)
    {
        InstallPathInput.Text = _config.DefaultInstallPath;
        SettingsError.Text = "";
    }

    void OpenGameFolder(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            var path = LauncherPreferences.NormalizePath(
                InstallPathInput.Text.Trim().Trim('"'));
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("Эта папка ещё не создана.");
            }
            // Because UseShellExecute is on, starting a directory path opens it in the shell's
            // file browser. The returned Process may be null and is disposed at once.
            var info = new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(info)?.Dispose();
            SettingsError.Text = "";
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException
            or System.ComponentModel.Win32Exception)
        {
            SettingsError.Text = error.Message;
        }
    }

    async void SaveGameFolder(object sender, RoutedEventArgs eventArgs)
    {
        // The folder cannot be changed while an operation or the game is running.
        if (_operation is not null || _game is not null)
        {
            return;
        }
        try
        {
            // The path that Save returns becomes the install path. On failure the settings view
            // stays open and shows the error.
            _installPath = LauncherPreferences.Save(
                _config.PreferencesPath, InstallPathInput.Text.Trim().Trim('"'));
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException)
        {
            SettingsError.Text = error.Message;
            return;
        }
        ShowSettings(false);
        // The update check is rerun against the newly saved folder.
        await CheckForUpdates();
    }

    async void Refresh(object sender, RoutedEventArgs eventArgs) =>
        await CheckForUpdates();

    async void Primary(object sender, RoutedEventArgs eventArgs)
    {
        if (_operation is not null || _game is not null)
        {
            return;
        }
        // The order of checks matters: launch if the game is ready; with no plan, install the base
        // archive or re-check; otherwise apply the pending plan.
        if (GameReady)
        {
            LaunchGame();
            return;
        }
        if (_plan is null)
        {
            // The base archive can only be installed when no check has produced a plan, for
            // example when release checks are disabled.
            if (CanInstallArchive && _config.BaseRelease is { } release)
            {
                await RunOperation(async token =>
                {
                    SetStatus("Подготовка к загрузке…", "");
                    // Fields are copied into locals before Task.Run, so the background work uses
                    // the values captured when it started.
                    var directory = _installPath;
                    var engine = CreateEngine();
                    await Task.Run(() => engine.InstallArchive(directory, release,
                        new ThrottledProgress(Dispatcher, ReportProgress), token), token);
                    LoadInstalled();
                    SetStatus("Игра готова к запуску.", "");
                });
            }
            else if (_config.CanCheckRelease)
            {
                await CheckForUpdates();
            }
            return;
        }
        await RunOperation(async token =>
        {
            SetStatus("Подготовка к загрузке…", "");
            var directory = _installPath;
            var plan = _plan;
            var engine = CreateEngine();
            // The plan is non-null here because of the check above and because Primary returns
            // early while an operation runs.
            await Task.Run(() => engine.Apply(directory, plan!,
                new ThrottledProgress(Dispatcher, ReportProgress), token), token);
            // Clearing the plan makes GameReady depend only on whether an executable was found.
            _plan = null;
            LoadInstalled();
            SetStatus("Игра готова к запуску.", "");
        });
    }

    void PlayOffline(object sender, RoutedEventArgs eventArgs) => LaunchGame();

    void Cancel(object sender, RoutedEventArgs eventArgs)
    {
        _operation?.Cancel();
        SetStatus("Отмена операции…", "");
    }

    async Task CheckForUpdates()
    {
        if (_operation is not null || _game is not null)
        {
            return;
        }
        // State is cleared first, so a failed check does not leave stale versions or a stale plan
        // shown.
        _remote = null;
        _plan = null;
        _installed = null;
        _gameExecutable = null;
        await RunOperation(async token =>
        {
            await Task.Run(LoadInstalled, token);
            // Without release checks, the status comes only from local state and the configured
            // base release.
            if (!_config.CanCheckRelease)
            {
                if (CanPlay)
                {
                    SetStatus("Игра готова к запуску.", "");
                }
                else if (CanInstallArchive && _config.BaseRelease is { } release)
                {
                    // The space needed is the archive plus its unpacked size; for example, a 2 GB
                    // archive with 5 GB unpacked needs 7 GB.
                    SetStatus("Доступна установка игры.",
                        $"К загрузке: {FormatSize(release.Archive.Size)} · место для установки: {FormatSize(release.Archive.Size + release.UnpackedSize)}");
                }
                else
                {
                    SetStatus("Публичная сборка ещё недоступна.", "");
                }
                return;
            }
            SetStatus("Проверка обновлений…", "");
            var drive = new DriveClient(_http, _config.DriveApiKey);
            var manifest = await drive.GetManifest(
                DriveFile.Parse(_config.Manifest), token);
            _remote = manifest;
            var engine = new UpdateEngine(drive);
            var directory = _installPath;
            _plan = await Task.Run(() => engine.Check(directory, manifest,
                new ThrottledProgress(Dispatcher, ReportProgress), token), token);
            if (_plan.Changed.Length == 0 && _plan.Removed.Length == 0)
            {
                // With nothing to download or remove, Apply still runs, without progress, if the
                // recorded version or executable differs from the manifest.
                if (_installed?.Version != manifest.GameVersion ||
                    !_installed.Executable.Equals(manifest.Executable, StringComparison.OrdinalIgnoreCase))
                {
                    await Task.Run(() => engine.Apply(directory, _plan, null, token), token);
                }
                LoadInstalled();
                SetStatus("Установлена актуальная версия.", "");
            }
            else
            {
                // If the version matches but files differ, this is a repair. Otherwise it is an
                // update when the game is playable, or a fresh install when it is not.
                var action = _installed?.Version == manifest.GameVersion
                    ? "Некоторые файлы требуют восстановления."
                    : CanPlay ? "Доступно обновление игры." : "Доступна установка игры.";
                SetStatus(action,
                    $"К загрузке: {FormatSize(_plan.DownloadBytes)} · файлов: {_plan.Changed.Length}");
            }
        });
    }

    async Task RunOperation(Func<CancellationToken, Task> action)
    {
        using var operation = new CancellationTokenSource();
        _operation = operation;
        UpdateUi();
        try
        {
            await action(operation.Token);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            SetStatus("Операция отменена.", "Повторите загрузку, чтобы продолжить с сохранённых файлов.");
        }
        catch (OperationCanceledException)
        {
            SetStatus("Google Drive не ответил вовремя.", "Проверьте подключение и повторите попытку.");
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or HttpRequestException or UnauthorizedAccessException or ArgumentException
            or System.Text.Json.JsonException)
        {
            SetStatus(error.Message, "");
        }
        finally
        {
            _operation = null;
            // The progress bar is hidden whatever the outcome, because ReportProgress only ever
            // shows it.
            TransferProgress.Visibility = Visibility.Collapsed;
            UpdateUi();
            if (_closing)
            {
                Close();
            }
        }
    }

    void LoadInstalled()
    {
        _installed = UpdateEngine.ReadInstalled(_installPath);
        var paths = new InstallPaths(_installPath);
        // The recorded executable is used when it ends in .exe and exists on disk; otherwise
        // GameProcess.FindLocal searches the folder. The same code runs on a background thread
        // during CheckForUpdates.
        _gameExecutable = _installed is not null &&
            _installed.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(paths.GameFile(_installed.Executable))
                ? _installed.Executable
                : GameProcess.FindLocal(_installPath);
    }

    UpdateEngine CreateEngine() => new(new DriveClient(_http, _config.DriveApiKey));

    void LaunchGame()
    {
        if (_operation is not null || _game is not null || !CanPlay)
        {
            return;
        }
        try
        {
            // The install is reloaded so the executable is checked again right before it is
            // started.
            LoadInstalled();
            if (_gameExecutable is null)
            {
                throw new IOException("Исполняемый файл игры не найден. Проверьте установку.");
            }
            _game = GameProcess.Start(_installPath, _gameExecutable);
            // The handler is attached before events are enabled, so an early exit still reaches
            // OnGameExited.
            _game.Exited += OnGameExited;
            _game.EnableRaisingEvents = true;
            SetStatus("Игра запущена.", "");
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            SetStatus("Не удалось запустить игру.", error.Message);
        }
        UpdateUi();
    }

    /// <summary>
    /// Exited may be raised off the UI thread, so the state change is marshalled to the dispatcher.
    /// </summary>
    void OnGameExited(object? sender, EventArgs eventArgs) =>
        Dispatcher.BeginInvoke(() =>
        {
            _game?.Dispose();
            _game = null;
            SetStatus("Игра закрыта.", "");
            UpdateUi();
        });

    void UpdateUi()
    {
        var busy = _operation is not null;
        var ready = GameReady;
        LocalVersion.Text = _installed?.Version ?? (CanPlay ? "Версия не определена" : "Не установлена");
        RemoteVersion.Text = _remote?.GameVersion ?? _config.BaseRelease?.Version ?? "";
        ReleaseInfo.Visibility = RemoteVersion.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        FolderCaption.Text = _installPath;
        FolderCaption.ToolTip = FolderCaption.Text;
        // For example, if the remote manifest is known and the installed version equals it but
        // files differ, the label reads as a repair rather than an update.
        PrimaryLabel.Text = busy ? "Подождите…" : _game is not null ? "Игра запущена"
            : ready ? "Играть"
            : _remote is not null
                ? (_installed is not null || CanPlay)
                    ? _installed?.Version == _remote.GameVersion ? "Восстановить" : "Обновить"
                    : "Установить"
                : "Установить";
        PrimaryIcon.Data = ready ? PlayIcon : DownloadIcon;
        // The button is enabled when the game can be launched, a plan is pending, or the base
        // archive can be installed.
        PrimaryButton.IsEnabled = !busy && _game is null &&
            (ready || _plan is not null || CanInstallArchive);
        SettingsToggle.IsEnabled = !busy && _game is null;
        RefreshButton.Visibility = _config.CanCheckRelease
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = !busy && _game is null;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Offline play is offered when an executable exists but a pending plan keeps the game from
        // counting as ready.
        OfflineButton.Visibility = !busy && !ready && CanPlay && _game is null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    bool CanPlay => _gameExecutable is not null;
    /// <summary>
    /// The archive can be installed only when nothing playable is found and there is no install
    /// record, or the record matches the base release version.
    /// </summary>
    bool CanInstallArchive => !CanPlay && _config.BaseRelease is { } release &&
        (_installed is null || _installed.Version == release.Version);
    /// <summary>
    /// A plan with no changed and no removed files counts the same as having no plan.
    /// </summary>
    bool GameReady => CanPlay && (_plan is null || _plan is
        { Changed.Length: 0, Removed.Length: 0 });

    void ReportProgress(InstallProgress progress)
    {
        // Reports that arrive after the operation ends or is cancelled are ignored, so they do not
        // overwrite the final status.
        if (_operation is null || _operation.IsCancellationRequested)
        {
            return;
        }
        // A total of zero counts as complete; otherwise, for example, 50 of 200 gives 0.25, shown
        // as 25%.
        var ratio = progress.Total == 0 ? 1 : Math.Clamp(
            (double)progress.Completed / progress.Total, 0, 1);
        TransferProgress.Visibility = Visibility.Visible;
        TransferProgress.Value = ratio;
        var counter = progress.Count == 0 ? "" : $"{progress.Index} / {progress.Count} · ";
        SetStatus($"{progress.Phase} · {ratio:P0}", counter + progress.Path);
        // Cancel is hidden during these phases.
        if (progress.Phase is "Применение обновления" or "Установка игры")
        {
            CancelButton.Visibility = Visibility.Collapsed;
        }
    }

    void SetStatus(string status, string detail = "")
    {
        StatusLine.Text = status;
        StatusLine.ToolTip = status;
        StatusDetail.Text = detail;
        // An empty detail clears its tooltip rather than showing an empty one.
        StatusDetail.ToolTip = detail.Length == 0 ? null : detail;
    }

    /// <summary>
    /// Path geometries drawn on the primary button: a download arrow or a play triangle.
    /// </summary>
    static readonly System.Windows.Media.Geometry DownloadIcon =
        System.Windows.Media.Geometry.Parse("M 8,0 V 10 M 4,6 L 8,10 12,6 M 1,13 V 15 H 15 V 13");
    static readonly System.Windows.Media.Geometry PlayIcon =
        System.Windows.Media.Geometry.Parse("M 4,1 L 14,8 4,15 Z");

    static string FormatSize(long size)
    {
        // Each unit uses powers of 1024 with up to two decimals; for example, 1536 gives 1.5 КБ,
        // and 1023 stays in bytes.
        return size switch
        {
            >= 1024L * 1024 * 1024 => $"{size / 1024d / 1024 / 1024:0.##} ГБ",
            >= 1024L * 1024 => $"{size / 1024d / 1024:0.##} МБ",
            >= 1024 => $"{size / 1024d:0.##} КБ",
            _ => $"{size} Б"
        };
    }
}
