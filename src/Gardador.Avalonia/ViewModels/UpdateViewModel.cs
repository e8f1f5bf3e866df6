/*
 * Downloads the installer named in UpdateInfo into the temp folder with progress, then starts it
 * through the shell and closes the window. The close action comes from the owner, and a failure at
 * any step is shown in Status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>Окно обновления: скачать установщик во временную папку и запустить его.</summary>
public partial class UpdateViewModel : ViewModelBase
{
    private readonly UpdateInfo _info;
    private readonly Action _close;

    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private double _uiProgress;
    [ObservableProperty] private string? _progressText;

    public UpdateViewModel(UpdateInfo info, Action close)
    {
        _info = info;
        _close = close;
        _status = $"Доступна версия {info.LatestVersion} (у вас {info.CurrentVersion}).";
    }

    [RelayCommand]
    private void Close() => _close();

    [RelayCommand]
    private async Task CheckAndInstallAsync()
    {
        if (string.IsNullOrWhiteSpace(_info.Url)) { Status = "Адрес установщика не указан."; return; }
        try
        {
            IsRunning = true;
            UiProgress = 0;
            Status = "Скачивание обновления…";
            // The file name is the last segment of the URL path, e.g. /download/GardadorSetup.exe
            // gives GardadorSetup.exe in the temp folder; File.Create overwrites an existing file
            // of that name.
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_info.Url).LocalPath));
            using (var http = new HttpClient())
            using (var resp = await http.GetAsync(_info.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // A missing Content-Length gives 0, which turns off the percentage and the total
                // in the text.
                var total = resp.Content.Headers.ContentLength ?? 0;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(path);
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    if (total > 0) UiProgress = done * 100.0 / total;
                    // E.g. 409600 of 524288 bytes gives progress 78.125 and "400 КБ из 512 КБ".
                    ProgressText = $"{done / 1024} КБ" + (total > 0 ? $" из {total / 1024} КБ" : "");
                }
            }
            // Both streams were disposed at the end of the block above, so the file is complete
            // and closed before the installer starts.
            UiProgress = 100;
            Status = "Запуск установщика…";
            // UseShellExecute lets the operating system open the file by its type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            _close();
        }
        catch (Exception ex) { Status = "Не удалось обновить: " + ex.Message; }
        finally { IsRunning = false; }
    }
}
