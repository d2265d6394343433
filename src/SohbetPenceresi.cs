/*
 * Builds a small chat window entirely in code: a header, a scrolling list of message bubbles and
 * an input area with a send button and a file button. Sending is done by two delegates passed to
 * the constructor, one for text and one for a local file path. Both Yolla and DosyaSec show the
 * outgoing item as the user's own bubble, then await the delegate and turn any exception into
 * another bubble instead of letting it escape. Ekle is public, so bubbles for incoming messages
 * can be added from outside the window.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace GalmeTro.Ajan;

/// <summary>Basit sohbet penceresi — sohbet + dosya gönder.</summary>
public sealed class SohbetPenceresi : Window
{
    /// <summary>
    /// Holds the bubbles in the order Ekle adds them; the list only grows.
    /// </summary>
    private readonly StackPanel _liste = new() { Spacing = 6 };
    private readonly ScrollViewer _kaydir;
    private readonly TextBox _giris = new() { Watermark = "Mesaj yazın…" };
    /// <summary>
    /// Receives the trimmed, non-empty text from Yolla; _dosyaGonder receives a local file path
    /// from DosyaSec.
    /// </summary>
    private readonly Func<string, Task> _gonder;
    private readonly Func<string, Task> _dosyaGonder;

    public SohbetPenceresi(Func<string, Task> gonder, Func<string, Task> dosyaGonder)
    {
        _gonder = gonder;
        _dosyaGonder = dosyaGonder;
        Title = "Telleza — Sohbet";
        Width = 320;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(244, 247, 248));

        // Created in the constructor rather than in an initializer because a field initializer
        // cannot read the instance field _liste.
        _kaydir = new ScrollViewer { Content = _liste, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

        var gonderBtn = new Button
        {
            Content = "Gönder",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = new SolidColorBrush(Teal), Foreground = Brushes.White,
            Padding = new Avalonia.Thickness(0, 8),
        };
        // Yolla catches failures from the send delegate, so this handler normally has nothing to
        // rethrow.
        gonderBtn.Click += async (_, _) => await Yolla();

        // Dosya gönder
        var dosyaBtn = new Button
        {
            Content = "\U0001F4CE Dosya gönder",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Padding = new Avalonia.Thickness(0, 7), Margin = new Avalonia.Thickness(0, 6, 0, 0),
        };
        dosyaBtn.Click += async (_, _) => await DosyaSec();

        _giris.KeyDown += async (_, e) =>
        {
            // Handled is set before the await so the flag takes effect while the key event is
            // still being routed.
            if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; await Yolla(); }
        };

        var altGrup = new StackPanel { Spacing = 0 };
        altGrup.Children.Add(_giris);
        var dugmeGrup = new StackPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        dugmeGrup.Children.Add(gonderBtn);
        altGrup.Children.Add(dugmeGrup);
        altGrup.Children.Add(dosyaBtn);

        var panel = new DockPanel { Margin = new Avalonia.Thickness(12) };
        var baslik = new TextBlock { Text = "Destek ekibiyle sohbet", FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Koyu), Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        // The DockPanel fills the remaining space with its last child, so _kaydir, added last,
        // takes the middle between header and input area.
        DockPanel.SetDock(baslik, Dock.Top);
        DockPanel.SetDock(altGrup, Dock.Bottom);
        panel.Children.Add(baslik);
        panel.Children.Add(altGrup);
        panel.Children.Add(_kaydir);
        Content = panel;
    }

    /// <summary>
    /// Returns without a bubble when the picker is cancelled or the chosen item has no local path;
    /// picker errors land in the same catch as send errors.
    /// </summary>
    private async Task DosyaSec()
    {
        try
        {
            var dosyalar = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Gönderilecek dosya", AllowMultiple = false,
            });
            if (dosyalar.Count == 0) return;
            // A picked item that has no local file system path gives null here.
            string? yol = dosyalar[0].TryGetLocalPath();
            if (yol == null) return;
            Ekle($"Dosya gönderiliyor: {System.IO.Path.GetFileName(yol)}", true);
            await _dosyaGonder(yol);
            Ekle("Dosya gönderildi.", true);
        }
        catch (Exception ex) { Ekle("Dosya gönderilemedi: " + ex.Message, true); }
    }

    /// <summary>
    /// benden picks the side and colours: true gives a teal bubble on the right, false a grey one
    /// on the left. This touches controls directly, so callers off the UI thread must marshal to it
    /// first.
    /// </summary>
    public void Ekle(string metin, bool benden)
    {
        var balon = new Border
        {
            Background = new SolidColorBrush(benden ? Teal : Color.FromRgb(225, 232, 234)),
            CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(9, 6),
            HorizontalAlignment = benden ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left,
        };
        balon.Child = new TextBlock { Text = metin, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = benden ? Brushes.White : new SolidColorBrush(Koyu), MaxWidth = 230 };
        _liste.Children.Add(balon);
        // Posting at Background priority lets layout measure the new bubble first, so ScrollToEnd
        // reaches the real bottom.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _kaydir.ScrollToEnd(),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private async Task Yolla()
    {
        // Null text counts as empty, and whitespace-only input sends nothing.
        string metin = (_giris.Text ?? "").Trim();
        if (metin.Length == 0) return;
        // The box is cleared and the text echoed before the await, so a failed send leaves the
        // echo in place and adds an error bubble under it.
        _giris.Text = "";
        Ekle(metin, true);
        try { await _gonder(metin); }
        catch (Exception ex) { Ekle("Mesaj gönderilemedi: " + ex.Message, true); }
    }

    /// <summary>
    /// Shared by the header, the own-message bubbles and the send button.
    /// </summary>
    private static readonly Avalonia.Media.Color Koyu = Avalonia.Media.Color.FromRgb(27, 60, 68);
    private static readonly Avalonia.Media.Color Teal = Avalonia.Media.Color.FromRgb(33, 118, 132);
}
