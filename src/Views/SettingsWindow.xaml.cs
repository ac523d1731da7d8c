/*
 * Shows the installed version, the signed-in user's contact and billing details and the active
 * theme, and runs a self-update. The update asks Session.Api for the latest version, downloads the
 * installer to the temp folder, checks its Authenticode signature, starts it and shuts the
 * application down. _updateStarted blocks a second run while one is in progress, whether started
 * by the button or automatically on Loaded. Every way out of a run clears it, except a successful
 * launch.
 */
using System; using System.Diagnostics; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Threading.Tasks; using System.Windows; using System.Linq;
using Dalmenix.Shop.Services;
namespace Dalmenix.Shop.Views;
public partial class SettingsWindow : Window
{
    readonly string _version;
    readonly bool _autoInstallUpdate;
    bool _updateStarted;
    public SettingsWindow(bool autoInstallUpdate = false)
    {
        InitializeComponent(); _autoInstallUpdate = autoInstallUpdate;
        _version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.0"; VersionText.Text = "Installeret version: " + _version;
        var user = Session.User; CustomerName.Text = user?.name ?? "–"; CustomerEmail.Text = user?.email ?? "–";
        var billing = user?.billing; Company.Text = string.IsNullOrWhiteSpace(billing?.company) ? "–" : billing!.company;
        // Blank parts are skipped; trimming postcode and city means that if only one of them is
        // present, no stray space is left.
        Address.Text = billing is null ? "–" : string.Join(", ", new[] { billing.address_1, billing.address_2, (billing.postcode + " " + billing.city).Trim(), billing.country }.Where(x => !string.IsNullOrWhiteSpace(x)));
        Phone.Text = string.IsNullOrWhiteSpace(billing?.phone) ? "–" : billing!.phone; UpdateThemeStatus();
        // Only an automatic-install window starts the update by itself, once it is shown, and
        // without asking.
        if (_autoInstallUpdate) Loaded += SettingsWindow_Loaded;
    }
    async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_updateStarted) return;
        await RunUpdateAsync(skipConfirmation: true);
    }
    void LightTheme_Click(object sender, RoutedEventArgs e) { ThemeService.Apply("Light", true); UpdateThemeStatus(); }
    void DarkTheme_Click(object sender, RoutedEventArgs e) { ThemeService.Apply("Dark", true); UpdateThemeStatus(); }
    void UpdateThemeStatus() => ThemeStatus.Text = "Aktivt tema: " + (ThemeService.CurrentTheme == "Dark" ? "Mørkt" : "Lyst");
    async void Update_Click(object sender, RoutedEventArgs e) => await RunUpdateAsync(skipConfirmation: false);

    async Task RunUpdateAsync(bool skipConfirmation)
    {
        if (_updateStarted) return;
        _updateStarted = true;
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "SØGER...";
        UpdateStatus.Text = "Kontrollerer om der findes en nyere version...";
        try
        {
            var info = await Session.Api.UpdateInfoAsync(_version);
            // An unparseable latest version counts as up to date, as does an equal one: 2.1.4
            // against 2.1.4 ends here.
            if (!Version.TryParse(info.latest_version, out var latest) || latest <= Version.Parse(_version))
            {
                UpdateStatus.Text = "Programmet er opdateret. Du kører den nyeste version.";
                UpdateButton.Content = "OPDATERET ✓";
                _updateStarted = false;
                return;
            }

            // Trim drops the trailing space when there are no release notes.
            UpdateStatus.Text = ("Ny version " + info.latest_version + " er klar. " + info.release_notes).Trim();
            if (string.IsNullOrWhiteSpace(info.download_url))
            {
                MessageBox.Show("En ny version er registreret, men downloadlinket mangler. Kontakt Dalmenix.", "Opdatering");
                ResetUpdateButton();
                return;
            }

            if (!skipConfirmation && MessageBox.Show("Version " + info.latest_version + " er klar. Vil du downloade og installere den nu?", "Ny opdatering", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                // Declining leaves a download offer and clears the flag, so a later click asks
                // again.
                UpdateButton.Content = "DOWNLOAD OPDATERING";
                UpdateButton.IsEnabled = true;
                _updateStarted = false;
                return;
            }

            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.Value = 0;
            UpdateButton.Content = "DOWNLOADER...";
            // The file name carries the version; a stale copy is removed first, and if that fails
            // the download still goes ahead.
            var target = Path.Combine(Path.GetTempPath(), "Dalmenix-B2B-System-Setup-" + info.latest_version + ".exe");
            if (File.Exists(target)) { try { File.Delete(target); } catch { } }

            // Progress<int> is created on the UI thread, so its callbacks run there and may update
            // the controls.
            var progress = new Progress<int>(p =>
            {
                DownloadProgress.Value = p;
                UpdateStatus.Text = $"Downloader opdatering... {p}%";
            });
            await Session.Api.DownloadFileAsync(info.download_url, target, progress);
            // Both checks throw into the catch below, so an empty file or a bad signature gets the
            // same logging, message and retry button as a failed download.
            if (!File.Exists(target) || new FileInfo(target).Length == 0)
                throw new InvalidOperationException("Den downloadede installationsfil er tom eller mangler.");
            if (!HasValidSignature(target))
                throw new InvalidOperationException("Den downloadede installationsfil har ikke en gyldig digital signatur og startes ikke.");

            UpdateStatus.Text = "Opdateringen er hentet. Starter installationen...";
            UpdateButton.Content = "INSTALLERER...";
            LogService.Info("Starter automatisk installation af version " + info.latest_version + ": " + target);

            // The application shuts down right after launching the installer; _updateStarted stays
            // set because the window is closing.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            LogService.Error("Programopdateringen mislykkedes.", exception);
            UpdateStatus.Text = "Opdateringen kunne ikke gennemføres.";
            MessageBox.Show(exception.Message, "Opdateringsfejl");
            ResetUpdateButton();
            DownloadProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Windows' Authenticode check: true only when the file is signed by a trusted publisher and is
    /// unchanged since it was signed.
    /// </summary>
    static bool HasValidSignature(string path)
    {
        var file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        // WinTrustData refers to the file information by pointer, so the struct is copied into
        // unmanaged memory that lives until the call returns.
        var filePointer = Marshal.AllocHGlobal(file.cbStruct);
        Marshal.StructureToPtr(file, filePointer, false);
        try
        {
            // WTD_UI_NONE, WTD_CHOICE_FILE and WINTRUST_ACTION_GENERIC_VERIFY_V2.
            var data = new WinTrustData { cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = filePointer };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // Only a zero result counts as valid; every other return code means the installer is
            // rejected.
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally { Marshal.DestroyStructure<WinTrustFileInfo>(filePointer); Marshal.FreeHGlobal(filePointer); }
    }
    [DllImport("wintrust.dll")] static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct WinTrustFileInfo { public int cbStruct; public string pcwszFilePath; public IntPtr hFile, pgKnownSubject; }
    /// <summary>
    /// Fields that are never set stay zero, so only UI choice, union choice and the file pointer
    /// are passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct WinTrustData { public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public int dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile; public int dwStateAction; public IntPtr hWVTStateData, pwszURLReference; public int dwProvFlags, dwUIContext; public IntPtr pSignatureSettings; }

    /// <summary>
    /// Used by every failure path: the button offers a retry, and clearing the flag allows a new
    /// run.
    /// </summary>
    void ResetUpdateButton()
    {
        UpdateButton.Content = "PRØV IGEN";
        UpdateButton.IsEnabled = true;
        _updateStarted = false;
    }

    /// <summary>
    /// Both dialogs are modal and owned by this window.
    /// </summary>
    void SystemStatus_Click(object sender, RoutedEventArgs e) => new SystemStatusWindow { Owner = this }.ShowDialog();
    void Support_Click(object sender, RoutedEventArgs e) => new SupportWindow { Owner = this }.ShowDialog();
}
