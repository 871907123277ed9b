/*
 * Turns "TRANSFER|direction|name|path|progress[|size|speed]" status messages into display rows for
 * the transfer history list. FromMessage is the entry point: it parses and clamps the fields, then
 * derives labels, visibility flags, icon text and an optional thumbnail brush. When the previous
 * row for the same transfer is passed in, its brush and creation time carry over, so repeated
 * progress updates keep the original timestamp. If the previous row already has a preview, the
 * file is not reloaded. Static extension checks choose the icon category, the preview kind and the
 * play and install buttons.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace Zero.Windows;

public sealed class ShareHistoryItem
{
    public string? Message { get; set; }
    public string? Direction { get; set; }
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
    public string? DirectionLabel { get; set; }
    public string? IconText { get; set; }
    public string? PreviewSource { get; set; }
    public Brush? PreviewBrush { get; set; }
    public Visibility PreviewVisibility { get; set; }
    public Visibility IconVisibility { get; set; }
    public Visibility ActiveSendVisibility { get; set; }
    public int Progress { get; set; }
    public bool HasProgress { get; set; }
    public string? ProgressKey { get; set; }
    public bool IsPaused { get; set; }
    public long BytesPerSecond { get; set; }
    public long SizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Example: BytesPerSecond 2_500_000 gives 2_500_000 × 8 / 1_000_000 = 20.0, shown as "20.0
    /// Mbps". At 100% it reads "Avg 20.0 Mbps", and a paused item reads "0.0 Mbps". The invariant
    /// culture always gives a dot as the decimal separator.
    /// </summary>
    public string SpeedLabel => (Progress >= 100 ? "Avg " : "") + (IsPaused ? 0.0 : BytesPerSecond * 8.0 / 1_000_000.0).ToString("0.0", CultureInfo.InvariantCulture) + " Mbps";
    /// <summary>
    /// A sent file exists locally from the start, while a received file is usable only once
    /// progress reaches 100.
    /// </summary>
    public bool FileReady => Direction == "send" || Progress >= 100;
    public string PauseActionText => IsPaused ? "Resume" : "Pause";
    public Visibility PlayVisibility => IsPlayableFile(FileName) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only ".exe" matches, in any letter case. ".msi" and the other types that IconFor labels APP
    /// do not show this button.
    /// </summary>
    public Visibility InstallVisibility => IsWindowsInstaller(FileName) ? Visibility.Visible : Visibility.Collapsed;

    public static ShareHistoryItem? FromMessage(string? message, bool transfersPaused, ShareHistoryItem? previous = null)
    {
        // Messages without the "TRANSFER|" prefix, or with fewer than five fields, produce no
        // item.
        if (string.IsNullOrWhiteSpace(message) || !message.StartsWith("TRANSFER|")) return null;
        var parts = message.Split('|');
        if (parts.Length < 5) return null;

        var direction = parts[1];
        // A literal pipe inside the name or path is sent as "%7C" and decoded only after
        // splitting, so it cannot shift the field positions.
        var name = (parts[2] ?? string.Empty).Replace("%7C", "|");
        var path = (parts[3] ?? string.Empty).Replace("%7C", "|");
        if (!int.TryParse(parts[4], out var progress)) progress = 0;
        // An unparsable value counts as 0. Values are then clamped, so "150" becomes 100 and "-3"
        // becomes 0.
        progress = Math.Max(0, Math.Min(100, progress));

        var hasFile = File.Exists(path) && (direction == "send" || progress >= 100);
        // A thumbnail is attempted only when the file exists and is complete, or is being sent.
        // Once a previous row has a brush, it is reused rather than rebuilt.
        var previewBrush = previous?.PreviewBrush ?? (hasFile ? CreatePreviewBrush(path, name) : null);
        // Missing or unparsable size and speed fields become 0, and negative values are clamped to
        // 0 below.
        long.TryParse(parts.Length > 5 ? parts[5] : "0", out var size);
        long.TryParse(parts.Length > 6 ? parts[6] : "0", out var speed);
        // ProgressKey identifies a transfer by its direction, path and name. IsPaused applies only
        // to unfinished sends.
        return new ShareHistoryItem
        {
            Message = (direction == "send" ? "Sending" : "Receiving") + " " + name,
            Direction = direction,
            FileName = name,
            FilePath = path,
            DirectionLabel = progress >= 100 ? (direction == "send" ? "Sent" : "Received") : (direction == "send" ? "Sending" : "Receiving"),
            SizeBytes = Math.Max(0, size),
            BytesPerSecond = Math.Max(0, speed),
            CreatedAt = previous?.CreatedAt ?? DateTime.Now,
            IconText = IconFor(name),
            PreviewSource = string.Empty,
            PreviewBrush = previewBrush,
            PreviewVisibility = previewBrush == null ? Visibility.Collapsed : Visibility.Visible,
            IconVisibility = previewBrush == null ? Visibility.Visible : Visibility.Collapsed,
            ActiveSendVisibility = direction == "send" && progress < 100 ? Visibility.Visible : Visibility.Collapsed,
            Progress = progress,
            HasProgress = true,
            ProgressKey = direction + "|" + path + "|" + name,
            IsPaused = direction == "send" && progress < 100 && transfersPaused
        };
    }

    private static string IconFor(string? name)
    {
        var extension = Path.GetExtension(name ?? string.Empty).ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp" ? "IMG"
            : extension is ".mp4" or ".mkv" or ".mov" or ".avi" or ".webm" or ".m4v" ? "VID"
            : extension is ".apk" or ".exe" or ".msi" or ".appx" or ".msix" ? "APP"
            : "FILE";
    }

    /// <summary>
    /// Image files are decoded to a thumbnail 120 px wide. With OnLoad caching, the file is read
    /// completely at EndInit. Other files use their shell-associated icon at 48×48. Freezing makes
    /// the result usable from any thread. Any failure returns null, so the row falls back to
    /// IconText.
    /// </summary>
    private static Brush? CreatePreviewBrush(string path, string name)
    {
        try
        {
            ImageSource source;
            if (IsImageFile(name))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 120;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                source = image;
            }
            else
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon == null) return null;
                source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(48, 48));
                source.Freeze();
            }

            var brush = new ImageBrush(source) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
            brush.Freeze();
            return brush;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsImageFile(string? name)
    {
        var extension = Path.GetExtension(name ?? string.Empty).ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp";
    }

    /// <summary>
    /// Unlike the VID category in IconFor, this also accepts audio extensions.
    /// </summary>
    public static bool IsPlayableFile(string? name)
    {
        var extension = Path.GetExtension(name ?? string.Empty).ToLowerInvariant();
        return extension is ".mp4" or ".mkv" or ".mov" or ".avi" or ".webm" or ".m4v" or ".mp3" or ".wav" or ".m4a" or ".aac" or ".flac" or ".ogg";
    }

    public static bool IsWindowsInstaller(string? name)
    {
        return string.Equals(Path.GetExtension(name ?? string.Empty), ".exe", StringComparison.OrdinalIgnoreCase);
    }
}
