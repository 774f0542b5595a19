using System.Collections.Specialized;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using GarvaRen.Core.Models;
using GarvaRen.Core.Services;
using GarvaRen.Core.Storage;

namespace GarvaRen.Clipboard;

/// <summary>
/// Reads the system clipboard on demand and asks GarvaRen.Core to store new entries.
/// Must run on the WPF UI thread because WPF clipboard APIs are STA-bound.
/// </summary>
public sealed class ClipboardCaptureService
{
    private readonly ClipStore _store;
    private readonly Func<AppSettings> _settings;
    private int _suppressCount;
    private string? _lastHash;

    public event EventHandler<ClipItem>? ItemCaptured;

    public ClipboardCaptureService(ClipStore store, Func<AppSettings> settings)
    {
        _store = store;
        _settings = settings;
    }

    public void SuppressNext(int count = 1) => Interlocked.Add(ref _suppressCount, count);

    public async Task CaptureCurrentAsync()
    {
        if (_settings().CapturePaused)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _suppressCount, 0, 0) > 0)
        {
            Interlocked.Decrement(ref _suppressCount);
            return;
        }

        ClipItem? item = null;
        try
        {
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                item = await CaptureFilesOrMediaAsync().ConfigureAwait(true);
            }
            else if (System.Windows.Clipboard.ContainsImage())
            {
                item = await CaptureImageAsync().ConfigureAwait(true);
            }
            else if (System.Windows.Clipboard.ContainsText(TextDataFormat.Html))
            {
                item = CaptureHtml();
            }
            else if (System.Windows.Clipboard.ContainsText())
            {
                item = CaptureText(System.Windows.Clipboard.GetText());
            }
        }
        catch
        {
            return;
        }

        if (item is null)
        {
            return;
        }

        if (string.Equals(item.ContentHash, _lastHash, StringComparison.Ordinal))
        {
            // A repeat is not stored, so the media file just copied for it is removed again.
            _store.DiscardMedia([item]);
            return;
        }

        _lastHash = item.ContentHash;
        var stored = await _store.UpsertAsync(item, _settings().MaxHistory).ConfigureAwait(true);
        ItemCaptured?.Invoke(this, stored);
    }

    public void RestoreToClipboard(ClipItem item, string? selectionOverride = null)
    {
        SuppressNext();

        try
        {
            if (!string.IsNullOrEmpty(selectionOverride))
            {
                System.Windows.Clipboard.SetText(selectionOverride);
                return;
            }

            switch (item.Kind)
            {
                case ClipKind.Image when item.ImagePath is not null && File.Exists(item.ImagePath):
                    System.Windows.Clipboard.SetImage(LoadBitmap(item.ImagePath));
                    break;
                case ClipKind.Video when item.PrimaryMediaPath is not null && File.Exists(item.PrimaryMediaPath):
                    System.Windows.Clipboard.SetFileDropList([item.PrimaryMediaPath]);
                    break;
                case ClipKind.Files when item.FilesJson is not null:
                    {
                        var paths = JsonSerializer.Deserialize<string[]>(item.FilesJson) ?? [];
                        var collection = new StringCollection();
                        foreach (var path in paths)
                        {
                            if (File.Exists(path))
                            {
                                collection.Add(path);
                            }
                        }

                        if (collection.Count > 0)
                        {
                            System.Windows.Clipboard.SetFileDropList(collection);
                        }
                        else
                        {
                            // Nothing is set, so no clipboard update comes to take the suppression.
                            Interlocked.Decrement(ref _suppressCount);
                        }
                    }

                    break;
                case ClipKind.Html when !string.IsNullOrWhiteSpace(item.HtmlContent):
                    {
                        var data = new DataObject();
                        var cfHtml = item.HtmlContent.Contains("Version:0.9", StringComparison.Ordinal)
                            ? item.HtmlContent
                            : HtmlClipboardHelper.ToCfHtml(item.HtmlContent);
                        data.SetText(cfHtml, TextDataFormat.Html);
                        data.SetText(item.TextContent ?? HtmlClipboardHelper.ToPlainPreview(item.HtmlContent, 10000), TextDataFormat.UnicodeText);
                        System.Windows.Clipboard.SetDataObject(data, copy: true);
                        break;
                    }
                default:
                    System.Windows.Clipboard.SetText(item.TextContent ?? item.Preview ?? string.Empty);
                    break;
            }
        }
        catch
        {
            // The clipboard was not set, so the next real copy must not be suppressed.
            Interlocked.Decrement(ref _suppressCount);
            throw;
        }
    }

    private ClipItem CaptureHtml()
    {
        var html = System.Windows.Clipboard.GetText(TextDataFormat.Html);
        var plain = System.Windows.Clipboard.ContainsText(TextDataFormat.UnicodeText)
            ? System.Windows.Clipboard.GetText(TextDataFormat.UnicodeText)
            : HtmlClipboardHelper.ToPlainPreview(html, 50000);
        var fragment = HtmlClipboardHelper.ExtractFragment(html);
        if (fragment.Length < 8 || (!fragment.Contains('<') && !string.IsNullOrWhiteSpace(plain)))
        {
            return CaptureText(plain);
        }

        if (TypeClassifier.ClassifyText(plain).Kind is ClipKind.Link && !LooksLikeRichDocument(fragment))
        {
            var plainItem = CaptureText(plain);
            plainItem.HtmlContent = html;
            return plainItem;
        }

        return new ClipItem
        {
            Kind = ClipKind.Html,
            Preview = HtmlClipboardHelper.ToPlainPreview(html, 180),
            TextContent = plain,
            HtmlContent = html,
            ContentHash = TypeClassifier.ComputeHash(html + "\n" + plain),
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    private static bool LooksLikeRichDocument(string fragment) =>
        fragment.Contains("<img", StringComparison.OrdinalIgnoreCase)
        || fragment.Contains("<table", StringComparison.OrdinalIgnoreCase)
        || fragment.Contains("<p", StringComparison.OrdinalIgnoreCase)
        || fragment.Contains("<div", StringComparison.OrdinalIgnoreCase)
        || fragment.Contains("<ul", StringComparison.OrdinalIgnoreCase)
        || fragment.Contains("<ol", StringComparison.OrdinalIgnoreCase)
        || fragment.Contains("<span", StringComparison.OrdinalIgnoreCase)
        || fragment.Contains("style=", StringComparison.OrdinalIgnoreCase);

    private ClipItem CaptureText(string text)
    {
        var classification = TypeClassifier.ClassifyText(text);
        return new ClipItem
        {
            Kind = classification.Kind,
            Preview = classification.Preview,
            TextContent = text,
            Language = classification.Language,
            ContentHash = TypeClassifier.ComputeHash(text),
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    private async Task<ClipItem?> CaptureFilesOrMediaAsync()
    {
        var paths = System.Windows.Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).ToArray();

        if (paths.Length == 1 && MediaFormats.IsVideoFile(paths[0]))
        {
            return await CaptureVideoAsync(paths[0]).ConfigureAwait(true);
        }

        if (paths.Length == 1 && MediaFormats.IsImageFile(paths[0]))
        {
            return await CaptureImageFileAsync(paths[0]).ConfigureAwait(true);
        }

        var json = JsonSerializer.Serialize(paths);
        var preview = paths.Length switch
        {
            0 => "Files",
            1 => Path.GetFileName(paths[0]),
            _ => $"{Path.GetFileName(paths[0])} +{paths.Length - 1} more",
        };

        return new ClipItem
        {
            Kind = ClipKind.Files,
            Preview = preview,
            FilesJson = json,
            ContentHash = TypeClassifier.ComputeHash(json),
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    private async Task<ClipItem> CaptureVideoAsync(string sourcePath)
    {
        var id = Guid.NewGuid();
        var ext = Path.GetExtension(sourcePath);
        var dest = _store.CreateMediaPath(id, ext);
        await Task.Run(() => File.Copy(sourcePath, dest, overwrite: true)).ConfigureAwait(true);

        var json = JsonSerializer.Serialize(new[] { dest });
        var bytes = await File.ReadAllBytesAsync(dest).ConfigureAwait(true);
        return new ClipItem
        {
            Id = id,
            Kind = ClipKind.Video,
            Preview = Path.GetFileName(sourcePath),
            MediaPath = dest,
            FilesJson = json,
            ContentHash = TypeClassifier.ComputeHash(bytes),
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    private async Task<ClipItem> CaptureImageFileAsync(string sourcePath)
    {
        var id = Guid.NewGuid();
        var ext = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".png";
        }

        var dest = _store.CreateImagePath(id, ext);
        await Task.Run(() => File.Copy(sourcePath, dest, overwrite: true)).ConfigureAwait(true);

        int? w = null, h = null;
        try
        {
            var bitmap = LoadBitmap(dest);
            w = bitmap.PixelWidth;
            h = bitmap.PixelHeight;
        }
        catch
        {
        }

        var bytes = await File.ReadAllBytesAsync(dest).ConfigureAwait(true);
        return new ClipItem
        {
            Id = id,
            Kind = ClipKind.Image,
            Preview = w is not null ? $"{w}×{h} {ext.Trim('.').ToUpperInvariant()}" : Path.GetFileName(sourcePath),
            ImagePath = dest,
            ImageWidth = w,
            ImageHeight = h,
            ContentHash = TypeClassifier.ComputeHash(bytes),
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    private async Task<ClipItem?> CaptureImageAsync()
    {
        var bitmap = System.Windows.Clipboard.GetImage();
        if (bitmap is null)
        {
            return null;
        }

        var id = Guid.NewGuid();
        var path = _store.CreateImagePath(id);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        await using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
        return new ClipItem
        {
            Id = id,
            Kind = ClipKind.Image,
            Preview = $"{bitmap.PixelWidth}×{bitmap.PixelHeight} PNG",
            ImagePath = path,
            ImageWidth = bitmap.PixelWidth,
            ImageHeight = bitmap.PixelHeight,
            ContentHash = TypeClassifier.ComputeHash(bytes),
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    private static BitmapImage LoadBitmap(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
