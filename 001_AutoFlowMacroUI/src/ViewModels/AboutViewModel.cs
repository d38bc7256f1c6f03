/*
 * Backs the About page by exposing the app name, a localized tagline, version and build text, a
 * donation link and a payment QR image, along with commands to open links, copy the address and
 * check for updates. The constructor renders the QR image once and subscribes to localization
 * changes. CheckForUpdatesAsync stores a download URL that OpenLatestRelease later opens. Errors
 * from opening links, copying and the update check are caught and shown in StatusText rather than
 * thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using AutoFlowMacro.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Appearance;
using QRCoder;
using System.Windows.Media.Imaging;

namespace AutoFlowMacro.UI.ViewModels;

public partial class AboutViewModel : ObservableObject
{
    public string AppName => DonationInfo.AppName;

    /// <summary>
    /// Falls back to the DonationInfo text when the localization indexer returns null.
    /// </summary>
    public string Tagline =>
        LocalizationService.Instance["Tagline"]
        ?? DonationInfo.Tagline;

    /// <summary>
    /// Version and BuildInfo are recomputed on every read and never raise change notifications.
    /// </summary>
    public string Version => GetVersion();

    public string BuildInfo => GetBuildInfo();

    public string KofiUrl => DonationInfo.KofiUrl;

    public string BitcoinAddress => DonationInfo.BitcoinAddress;

    public BitmapSource BitcoinQrCode { get; }

    [ObservableProperty]
    private string _statusText = string.Empty;
    /// <summary>
    /// Set only when a check reports an update with a download URL, and never cleared, so a later
    /// check that finds nothing leaves the earlier URL in place.
    /// </summary>
    private string _latestDownloadUrl = string.Empty;

    public AboutViewModel()
    {
        BitcoinQrCode = GenerateQrCode(DonationInfo.BitcoinUri);

        LocalizationService.Instance.PropertyChanged += (_, e) =>
        {
            // Indexer changes arrive as "Item[]", so Tagline is re-read after a language switch. The
            // handler is never removed, so the singleton keeps this instance alive.
            if (e.PropertyName == "Item[]") OnPropertyChanged(nameof(Tagline));
        };
    }

    [RelayCommand]
    private void OpenKofi() => OpenUrl(KofiUrl);

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        var settings = SettingsStore.Load();
        var url = settings.UpdateCheckUrl;
        // With no URL configured, the status says so and no network call is made.
        if (string.IsNullOrWhiteSpace(url))
        {
            StatusText = LocalizationService.Instance["UpdateNoUrlConfigured"];
            return;
        }

        StatusText = LocalizationService.Instance["UpdateChecking"];
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where StatusText and the stored URL
            // are then written.
            var result = await UpdateCheckService.CheckAsync(url).ConfigureAwait(true);
            StatusText = result.Message;
            if (result.HasUpdate && !string.IsNullOrEmpty(result.DownloadUrl))
            {
                _latestDownloadUrl = result.DownloadUrl;
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.GetFormat("UpdateCheckFailed", ex.Message);
        }
    }

    [RelayCommand]
    private void OpenLatestRelease()
    {
        // Until a check has stored a URL, this command does nothing and leaves StatusText
        // unchanged.
        if (!string.IsNullOrEmpty(_latestDownloadUrl))
            OpenUrl(_latestDownloadUrl);
    }

    [RelayCommand]
    private void CopyBitcoinAddress()
    {
        try
        {
            Clipboard.SetText(BitcoinAddress);
            StatusText = LocalizationService.Instance["BitcoinCopied"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.GetFormat("CopyFailed", ex.Message);
        }
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell's default handler instead of treating it
            // as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.GetFormat("OpenLinkFailed", ex.Message);
        }
    }

    private static BitmapSource GenerateQrCode(string payload)
    {
        using var generator = new QRCodeGenerator();
        // ECC level Q lets roughly a quarter of the code be damaged and still scan.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var qr = new PngByteQRCode(data);
        // The QR image uses 8 pixels per module and includes the quiet-zone border, and the PNG
        // bytes are turned into a WPF image.
        return DecodePng(qr.GetGraphic(pixelsPerModule: 8, drawQuietZones: true));
    }

    /// <summary>A frozen image decoded from PNG bytes (the QR code here, the picker overlays' frozen screen).</summary>
    internal static BitmapSource DecodePng(byte[] png)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream when the
        // method ends is fine, and Freeze lets the image cross threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static string GetVersion()
    {
        var v = typeof(AboutViewModel).Assembly.GetName().Version;
        return v is null ? "v0" : $"v{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>Build timestamp + .NET version.</summary>
    private static string GetBuildInfo()
    {
        try
        {
            var asm = typeof(AboutViewModel).Assembly;
            var path = asm.Location;
            // The timestamp is the file's last write time, and an empty Location gives
            // DateTime.MinValue, which prints as "0001-01-01 00:00".
            var built = !string.IsNullOrEmpty(path)
                ? File.GetLastWriteTime(path)
                : DateTime.MinValue;
            var dotnet = Environment.Version;
            return $"Built {built:yyyy-MM-dd HH:mm} · .NET {dotnet.Major}.{dotnet.Minor}";
        }
        catch
        {
            // Any failure, such as a file access error, yields an empty string.
            return string.Empty;
        }
    }
}
