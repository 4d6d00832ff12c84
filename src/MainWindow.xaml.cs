/*
 * Runs interactive setup: a terms step, then an eleven-entry stage list walked while the setup
 * backend runs, then a success or failure panel. SetupContext.Detect reads the install dir, data
 * dir and service registrations to decide between fresh install, reinstall over preserved data, or
 * update. That decision picks the button label, which stages are skipped and which completion
 * buttons appear. SetupStage objects are bound to the list and raise change notifications as each
 * is marked active, complete or skipped. Both outcomes set setupFinished, after which Start closes
 * the window.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace TissueCultureProSetup;

public partial class MainWindow : Window
{
    private const string TermsUrl = "https://setup-vendor.example/terms/";
    private const string PrivacyUrl = "https://setup-vendor.example/privacy/";
    private const string LocalAppUrl = "http://localhost:3000";
    /// <summary>
    /// The constructor binds this collection as the list's items source, so ResetStages clears and
    /// refills this same instance instead of replacing it.
    /// </summary>
    private readonly ObservableCollection<SetupStage> stages = [];
    /// <summary>
    /// Detected at construction, again on load and again after a successful run, and each detection
    /// reads disk and registry afresh.
    /// </summary>
    private SetupContext context = SetupContext.Detect();
    /// <summary>
    /// Stays null until a link file with an http or https line exists, and it gates the open and
    /// copy link buttons.
    /// </summary>
    private string? firstTimeSetupLink;
    private bool setupFinished;

    public MainWindow()
    {
        InitializeComponent();
        StageList.ItemsSource = stages;
        ResetStages();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        FitWindowToWorkArea();
        RefreshDetectedState();
        UpdateStartState();
    }

    private void FitWindowToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        // Keeps a 24-unit margin inside the work area but never lets the maximum drop below the
        // minimum size. For a work area 900 high, MaxHeight becomes 876 unless MinHeight is
        // larger, and the current size is then shrunk to fit.
        MaxWidth = Math.Max(MinWidth, workArea.Width - 24);
        MaxHeight = Math.Max(MinHeight, workArea.Height - 24);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
    }

    private void RefreshDetectedState()
    {
        context = SetupContext.Detect();
        // Read again after a run, because the link file can appear during the install.
        firstTimeSetupLink = context.TryReadFirstTimeSetupLink();
        // Until a run has finished, none of the completion buttons show. Close stays, so the first
        // page can be left.
        if (!setupFinished)
        {
            OpenSetupLinkButton.Visibility = Visibility.Collapsed;
            CopySetupLinkButton.Visibility = Visibility.Collapsed;
            OpenAppButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// RunSetupAsync refers to these entries by position (2 is the backup, 7 the database updates,
    /// 8 the HTTPS step). Inserting or reordering entries therefore changes which step is skipped
    /// and which one runs the backend.
    /// </summary>
    private void ResetStages()
    {
        stages.Clear();
        stages.Add(new SetupStage("Preparing installer files", "Materialize the bundled Windows package and support files."));
        stages.Add(new SetupStage("Checking existing installation", "Detect app files, services, ProgramData, and preserved metadata."));
        stages.Add(new SetupStage("Creating pre-update database backup", "Run only when updating an existing install."));
        stages.Add(new SetupStage("Installing or refreshing runtime files", "Refresh the bundled Windows runtime without touching customer data."));
        stages.Add(new SetupStage("Configuring PostgreSQL", "Install or reuse the local PostgreSQL service and data directory."));
        stages.Add(new SetupStage("Installing or refreshing Windows services", "Install or update the app and database Windows services."));
        stages.Add(new SetupStage("Copying application files", "Copy app files into the selected Program Files location."));
        stages.Add(new SetupStage("Applying database updates", "Apply schema changes through the existing package scripts."));
        stages.Add(new SetupStage("Configuring Private Network HTTPS", "Enable on fresh installs; preserve existing state on updates."));
        stages.Add(new SetupStage("Starting Tissue Culture Pro", "Start local services and app endpoint."));
        stages.Add(new SetupStage("Verifying completion", "Confirm setup result, links, and log location."));
    }

    private async void StartSetup_Click(object sender, RoutedEventArgs e)
    {
        if (setupFinished)
        {
            Close();
            return;
        }

        // Captured before the run because RefreshDetectedState later re-detects from disk, where
        // the finished install can look like an existing one. The completion text has to match
        // what the user started.
        var startedAsUpdate = context.IsUpdate;
        StartButton.IsEnabled = false;
        StartButton.IsDefault = false;
        TermsAcceptedCheckBox.IsEnabled = false;
        TermsPanel.Visibility = Visibility.Collapsed;
        CompletionPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        OpenLogsButton.Visibility = Visibility.Visible;
        OpenSetupLinkButton.Visibility = Visibility.Collapsed;
        CopySetupLinkButton.Visibility = Visibility.Collapsed;
        OpenAppButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Collapsed;
        ResetStages();

        try
        {
            // Any exception thrown while the stages are walked, including one from the backend,
            // goes to ShowFailure.
            await RunSetupAsync();
            RefreshDetectedState();
            ShowSuccess(startedAsUpdate);
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
        }
        finally
        {
            TermsAcceptedCheckBox.IsEnabled = true;
            if (!setupFinished)
            {
                UpdateStartState();
            }
        }
    }

    private async Task RunSetupAsync()
    {
        // A new backend is built for each run from the context detected before the click.
        var backend = new SetupBackend(context, true);

        for (var i = 0; i < stages.Count; i++)
        {
            SetStageActive(i);
            // These delays only pace the list so each stage is seen: 250 ms before the first and
            // 120 ms before each of the rest.
            await Task.Delay(i == 0 ? 250 : 120);

            // The pre-update backup at index 2 runs only for an update, and the HTTPS step at
            // index 8 is skipped for an update.
            if (i == 2 && !context.IsUpdate)
            {
                stages[i].Detail = "Skipped for fresh install or data-preserving reinstall.";
                SetStageSkipped(i);
                continue;
            }

            if (i == 8 && context.IsUpdate)
            {
                stages[i].Detail = "Existing Private Network HTTPS state is preserved.";
                SetStageSkipped(i);
                continue;
            }

            // Only index 7 calls the backend, and the other stages just advance the display. The
            // whole install or update happens while this entry is active, and an exception here
            // leaves indexes 8 to 10 unmarked.
            if (i == 7)
            {
                StageText.Text = "Running the setup backend. This can take several minutes.";
                await backend.RunInstallOrUpdateAsync();
            }

            SetStageComplete(i);
        }
    }

    private void SetStageActive(int index)
    {
        // Progress is the share of stages before this one. With 11 stages, activating index 3
        // shows round(300/11) = 27, completing it shows round(400/11) = 36, and completing index
        // 10 reaches 100.
        SetupProgress.Value = Math.Round(index * 100.0 / stages.Count);
        StageText.Text = stages[index].Label;
        stages[index].SetActive();
    }

    private void SetStageComplete(int index)
    {
        SetupProgress.Value = Math.Round((index + 1) * 100.0 / stages.Count);
        stages[index].SetComplete();
    }

    private void SetStageSkipped(int index)
    {
        SetupProgress.Value = Math.Round((index + 1) * 100.0 / stages.Count);
        stages[index].SetSkipped();
    }

    private void ShowSuccess(bool startedAsUpdate)
    {
        setupFinished = true;
        StageText.Text = "TissueCulture Pro setup completed.";
        SetupProgress.Value = 100;
        ProgressPanel.Visibility = Visibility.Collapsed;
        TermsPanel.Visibility = Visibility.Collapsed;
        CompletionPanel.Visibility = Visibility.Visible;
        OpenLogsButton.Visibility = Visibility.Collapsed;
        StartButton.Visibility = Visibility.Collapsed;
        StartButton.IsDefault = false;
        CloseButton.Visibility = Visibility.Visible;
        CompletionHeading.Text = startedAsUpdate ? "Update complete" : "Installation complete";
        CompletionBody.Text = startedAsUpdate
            ? "TissueCulture Pro has been updated. Use your normal app login URL to continue."
            : "TissueCulture Pro is installed. Open the first-time setup link to create the first admin account.";
        // A fresh install gets the open and copy link buttons, enabled only when a link was read.
        // An update gets the open-app button instead, and Close becomes the default so Enter
        // closes the window.
        OpenSetupLinkButton.Visibility = startedAsUpdate ? Visibility.Collapsed : Visibility.Visible;
        CopySetupLinkButton.Visibility = startedAsUpdate ? Visibility.Collapsed : Visibility.Visible;
        OpenAppButton.Visibility = startedAsUpdate ? Visibility.Visible : Visibility.Collapsed;
        OpenSetupLinkButton.IsEnabled = !startedAsUpdate && !string.IsNullOrWhiteSpace(firstTimeSetupLink);
        CopySetupLinkButton.IsEnabled = !startedAsUpdate && !string.IsNullOrWhiteSpace(firstTimeSetupLink);
        CloseButton.IsDefault = startedAsUpdate;
    }

    private void ShowFailure(Exception ex)
    {
        // On failure every link and app button is hidden, Open logs stays visible and Close
        // becomes the default. setupFinished is set so Start no longer reruns.
        ProgressPanel.Visibility = Visibility.Collapsed;
        StageText.Text = "Setup did not complete.";
        CompletionPanel.Visibility = Visibility.Visible;
        TermsPanel.Visibility = Visibility.Collapsed;
        CompletionHeading.Text = "Setup needs attention";
        CompletionBody.Text = FriendlyError(ex);
        OpenSetupLinkButton.Visibility = Visibility.Collapsed;
        CopySetupLinkButton.Visibility = Visibility.Collapsed;
        OpenAppButton.Visibility = Visibility.Collapsed;
        OpenLogsButton.Visibility = Visibility.Visible;
        StartButton.Visibility = Visibility.Collapsed;
        StartButton.IsDefault = false;
        CloseButton.Visibility = Visibility.Visible;
        CloseButton.IsDefault = true;
        setupFinished = true;
    }

    private void TermsAcceptedChanged(object sender, RoutedEventArgs e)
    {
        UpdateStartState();
    }

    private void UpdateStartState()
    {
        // IsChecked is a nullable bool, so an indeterminate checkbox counts as not accepted.
        StartButton.IsEnabled = TermsAcceptedCheckBox.IsChecked == true;
        StartButton.IsDefault = StartButton.Visibility == Visibility.Visible;
        // The label is Update when detection found data, app files and a service, Reinstall when
        // it found only preserved data, and Install otherwise.
        StartButton.Content = context.IsUpdate ? "Update" : context.HasPreservedData ? "Reinstall" : "Install";
    }

    private static string FriendlyError(Exception ex)
    {
        var message = ex.Message;

        // The checks run in order: payload-missing text first, then the exit-code text. Any other
        // exception message is shown unchanged.
        if (message.Contains("installer payload is missing", StringComparison.OrdinalIgnoreCase)
            || message.Contains("tissueculturepro-windows.zip", StringComparison.OrdinalIgnoreCase))
        {
            return "The Windows package was not found. Rebuild the installer preview or place tissueculturepro-windows.zip beside this setup file.";
        }

        if (message.Contains("exit code 1", StringComparison.OrdinalIgnoreCase))
        {
            return "Setup failed. Open the logs for details.";
        }

        return message;
    }

    private void OpenTerms_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(TermsUrl);
    }

    private void OpenPrivacy_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(PrivacyUrl);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenSetupLink_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(firstTimeSetupLink))
        {
            OpenUrl(firstTimeSetupLink);
        }
    }

    private void CopySetupLink_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(firstTimeSetupLink))
        {
            Clipboard.SetText(firstTimeSetupLink);
        }
    }

    private void OpenApp_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(LocalAppUrl);
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder already exists, and it gives the shell a
        // folder to open even before any log has been written.
        Directory.CreateDirectory(context.LogsDir);
        Process.Start(new ProcessStartInfo
        {
            FileName = context.LogsDir,
            UseShellExecute = true
        });
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute hands the string to the Windows shell, which opens a URL in the default
        // browser or a folder in a window. Without it, Process.Start would try to run the string
        // as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }
}

/// <summary>
/// One entry in the stage list. Label is fixed, while Detail, Symbol and StatusBrush raise
/// PropertyChanged so the bound list redraws when RunSetupAsync changes them. A new stage starts
/// with an empty symbol and the pending brush.
/// </summary>
internal sealed class SetupStage : INotifyPropertyChanged
{
    /// <summary>
    /// These brushes are shared by every stage instance, with one brush for each status.
    /// </summary>
    private static readonly Brush PendingBrush = new SolidColorBrush(Color.FromRgb(0x8a, 0x9b, 0x92));
    private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(0x16, 0x88, 0x4f));
    private static readonly Brush DoneBrush = new SolidColorBrush(Color.FromRgb(0x12, 0x36, 0x29));
    private static readonly Brush SkippedBrush = new SolidColorBrush(Color.FromRgb(0xb9, 0x87, 0x2b));

    private string detail;
    private string symbol = "";
    private Brush statusBrush = PendingBrush;

    public SetupStage(string label, string detail)
    {
        Label = label;
        this.detail = detail;
    }

    public string Label { get; }

    public string Detail
    {
        get => detail;
        set
        {
            // A notification is raised on every set, even when the value is unchanged.
            detail = value;
            OnPropertyChanged(nameof(Detail));
        }
    }

    public string Symbol
    {
        get => symbol;
        private set
        {
            symbol = value;
            OnPropertyChanged(nameof(Symbol));
        }
    }

    public Brush StatusBrush
    {
        get => statusBrush;
        private set
        {
            statusBrush = value;
            OnPropertyChanged(nameof(StatusBrush));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetActive()
    {
        Symbol = "...";
        StatusBrush = ActiveBrush;
    }

    public void SetComplete()
    {
        Symbol = "OK";
        StatusBrush = DoneBrush;
    }

    public void SetSkipped()
    {
        Symbol = "-";
        StatusBrush = SkippedBrush;
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Holds the install dir, the data dir and two detection flags, and derives the log folder and
/// link-file paths from DataDir.
/// </summary>
internal sealed record SetupContext(
    string InstallDir,
    string DataDir,
    bool IsUpdate,
    bool HasPreservedData)
{
    public string LogsDir => Path.Combine(DataDir, "logs");
    public string FirstTimeSetupLinkPath => Path.Combine(DataDir, "FIRST-TIME-SETUP-LINK.txt");
    public string ActionLabel => IsUpdate ? "Update" : HasPreservedData ? "Reinstall" : "Install";

    public static SetupContext Detect()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var dataDir = Path.Combine(programData, "TissueCulturePro");
        var currentInstallDir = Path.Combine(programFiles, "Tissue Culture Pro");
        var metadataPath = Path.Combine(dataDir, "config", "install-metadata.ini");

        // Each InstallDir= line with a non-empty value overwrites the current choice, so the last
        // such line wins. An empty value keeps the default under Program Files.
        if (File.Exists(metadataPath))
        {
            foreach (var line in File.ReadAllLines(metadataPath))
            {
                if (line.StartsWith("InstallDir=", StringComparison.OrdinalIgnoreCase))
                {
                    var candidate = line["InstallDir=".Length..].Trim();
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        currentInstallDir = candidate;
                    }
                }
            }
        }

        // Preserved data needs only the .env file or the metadata file. IsUpdate also needs app
        // files in the install dir and at least one of the two service keys: with metadata present
        // but both services removed, HasPreservedData is true and IsUpdate false, which gives a
        // Reinstall.
        var hasPreservedData = File.Exists(Path.Combine(dataDir, "config", ".env")) || File.Exists(metadataPath);
        var appExists = File.Exists(Path.Combine(currentInstallDir, "TissueCulturePro.exe"))
            || File.Exists(Path.Combine(currentInstallDir, "_internal", "install-tcp-windows.ps1"));
        var servicesExist = ServiceExists("TissueCulturePro") || ServiceExists("TissueCultureProPostgres");

        return new SetupContext(
            currentInstallDir,
            dataDir,
            IsUpdate: hasPreservedData && appExists && servicesExist,
            HasPreservedData: hasPreservedData);
    }

    public string? TryReadFirstTimeSetupLink()
    {
        if (!File.Exists(FirstTimeSetupLinkPath))
        {
            return null;
        }

        return File.ReadLines(FirstTimeSetupLinkPath)
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ServiceExists(string serviceName)
    {
        // A service counts as present when its key exists under the machine's Services registry
        // branch, and the key is disposed after the check.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        return key is not null;
    }
}
