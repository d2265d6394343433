/*
 * Shows a remote session's screen in a window and sends the local keyboard, chat, clipboard and
 * files to the other side through one UzakYonetici. The constructor builds the toolbar, the view
 * and a hidden chat panel, then subscribes to the manager's frame, screen, chat, clipboard, file
 * and session-end events. Each of those handlers posts its work to the UI thread, so controls are
 * only touched there. Key and text overrides decide whether a key goes out as a key code or as
 * typed text. OnClosed removes every subscription and then ends the session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>Karşı tarafın ekran/giriş izlemesi.</summary>
public sealed class IzlemePencere : Window
{
    private readonly UzakYonetici _yonetici;
    private readonly EkranGorunum _gorunum;
    private readonly TextBlock _bilgi = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
    private readonly StackPanel _sohbetListe = new() { Spacing = 6 };
    private readonly ScrollViewer _sohbetKaydir;
    private readonly TextBox _sohbetGiris = new() { Watermark = "Mesaj yazın…", AcceptsReturn = false };
    private readonly Grid _izgara = new();
    private readonly Border _sohbetPanel;
    private bool _sohbetAcik;
    private PanoSenkron? _pano;
    /// <summary>
    /// Current stream settings; the quality and monitor handlers replace it with `with`, so each
    /// change keeps the fields the other one set.
    /// </summary>
    private AkisAyar _akis = new(8, 55, 1600, 1);
    private static readonly Color Koyu = Color.FromRgb(27, 60, 68);
    private static readonly Color Teal = Color.FromRgb(33, 118, 132);

    public IzlemePencere(UzakYonetici yonetici, OturumBasladi oturum, string numara)
    {
        _yonetici = yonetici;
        Title = "Telleza — " + numara;
        Width = 1100; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;
        _gorunum = new EkranGorunum();
        // The view is initialised with the session's screen info before layout; EkranGuncellendi
        // later calls Baslat again when the remote screen changes.
        _gorunum.Baslat(oturum.Ekran);
        // Input produced inside the view is forwarded unchanged to the remote side.
        _gorunum.Giris += async o => await _yonetici.GirisGonderAsync(o);

        // Üst çubuk.
        var ust = new DockPanel { Background = new SolidColorBrush(Koyu), Height = 44 };
        // Right-docked items stack inward from the right edge in the order they are added, so this
        // button ends up rightmost, followed by chat, keys, file, full screen and quality.
        var kapat = Dugme("Bağlantıyı kes", Color.FromRgb(192, 57, 43));
        kapat.Click += (_, _) => Close();
        DockPanel.SetDock(kapat, Dock.Right);
        ust.Children.Add(kapat);

        var sohbet = Dugme("💬 Sohbet", Teal);
        sohbet.Click += (_, _) => SohbetAcKapat();
        DockPanel.SetDock(sohbet, Dock.Right);
        ust.Children.Add(sohbet);

        // Özel tuşlar: Uzak PC'ye bas (ör. Ctrl+Alt+Del).
        var tuslar = Dugme("⌨ Tuşlar", Teal);
        var menu = new MenuFlyout();
        // Each menu entry sends its array through KomboGonder, which presses the codes in the
        // listed order and releases them in reverse.
        void ekle(string ad, int[] vk)
        {
            var mi = new MenuItem { Header = ad };
            mi.Click += async (_, _) => await KomboGonder(vk);
            menu.Items.Add(mi);
        }
        ekle("Ctrl + Alt + Del", new[] { 0x11, 0x12, 0x2E });
        ekle("Alt + Tab (pencere değiştir)", new[] { 0x12, 0x09 });
        ekle("Windows (başlat menüsü)", new[] { 0x5B });
        ekle("Ctrl + Esc (başlat)", new[] { 0x11, 0x1B });
        ekle("Alt + F4 (kapat)", new[] { 0x12, 0x73 });
        ekle("Esc", new[] { 0x1B });
        ekle("PrintScreen", new[] { 0x2C });
        tuslar.Flyout = menu;
        DockPanel.SetDock(tuslar, Dock.Right);
        ust.Children.Add(tuslar);

        // Dosya gönder.
        var dosya = Dugme("📎 Dosya", Teal);
        dosya.Click += async (_, _) => await DosyaSecGonder();
        DockPanel.SetDock(dosya, Dock.Right);
        ust.Children.Add(dosya);

        // Tam ekran.
        var tam = Dugme("⛶ Tam ekran", Teal);
        tam.Click += (_, _) => WindowState = WindowState == WindowState.FullScreen
            ? WindowState.Normal : WindowState.FullScreen;
        DockPanel.SetDock(tam, Dock.Right);
        ust.Children.Add(tam);

        // Görüntü kalitesi: hız ↔ netlik dengesi (hazır profiller).
        var kalite = new ComboBox { Margin = new Thickness(8, 6), Width = 150 };
        kalite.Items.Add("Akıcı (düşük kalite)");
        kalite.Items.Add("Dengeli");
        kalite.Items.Add("Net (yüksek kalite)");
        // The default is chosen before SelectionChanged is attached, so no stream setting is sent
        // at startup.
        kalite.SelectedIndex = 1;
        kalite.SelectionChanged += async (_, _) =>
        {
            // Index 0 gives 12 fps at quality 35, index 2 gives 6 fps at quality 80 with a 1920
            // width cap, and any other index falls back to 8 fps at 55.
            _akis = kalite.SelectedIndex switch
            {
                0 => _akis with { Fps = 12, Kalite = 35, AzamiGenislik = 1600 },
                2 => _akis with { Fps = 6, Kalite = 80, AzamiGenislik = 1920 },
                _ => _akis with { Fps = 8, Kalite = 55, AzamiGenislik = 1600 },
            };
            await _yonetici.AkisAyarlaAsync(_akis);
        };
        DockPanel.SetDock(kalite, Dock.Right);
        ust.Children.Add(kalite);

        // Çoklu monitör: hangi ekranı görelim?
        if (oturum.Ekran.MonitorSayisi > 1)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
            panel.Children.Add(new TextBlock { Text = "Monitör:", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), FontSize = 12 });
            panel.Children.Add(MonitorDugme("Tümü", 0));
            // Buttons 1..N pick a single monitor, next to the "all" button with value 0.
            for (var i = 1; i <= oturum.Ekran.MonitorSayisi; i++)
                panel.Children.Add(MonitorDugme(i.ToString(), i));
            DockPanel.SetDock(panel, Dock.Left);
            ust.Children.Add(panel);
        }

        // Added last with no dock set, so it fills the space left between the left and right
        // docked items.
        ust.Children.Add(new Border { Child = _bilgi, Margin = new Thickness(12, 0) });
        _bilgi.Text = numara;

        // Sohbet paneli (sağ kenar).
        _sohbetKaydir = new ScrollViewer { Content = _sohbetListe, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var gonderDugme = Dugme("Gönder", Teal);
        gonderDugme.Margin = new Thickness(0, 6, 0, 0);
        gonderDugme.Click += async (_, _) => await SohbetYolla();
        // Enter sends the message and is marked handled so it does not also reach the window's key
        // handling.
        _sohbetGiris.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await SohbetYolla(); }
        };
        var sohbetIcerik = new DockPanel { Margin = new Thickness(10) };
        var sohbetBaslik = new TextBlock { Text = "Sohbet", FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Koyu), Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(sohbetBaslik, Dock.Top);
        DockPanel.SetDock(gonderDugme, Dock.Bottom);
        DockPanel.SetDock(_sohbetGiris, Dock.Bottom);
        sohbetIcerik.Children.Add(sohbetBaslik);
        sohbetIcerik.Children.Add(gonderDugme);
        sohbetIcerik.Children.Add(_sohbetGiris);
        sohbetIcerik.Children.Add(_sohbetKaydir);
        _sohbetPanel = new Border { Width = 260, Background = new SolidColorBrush(Color.FromRgb(244, 247, 248)), Child = sohbetIcerik, IsVisible = false };

        _izgara.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The Auto column takes the chat panel's width; while the panel is hidden it collapses and
        // the view uses the full width.
        _izgara.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(_gorunum, 0);
        Grid.SetColumn(_sohbetPanel, 1);
        _izgara.Children.Add(_gorunum);
        _izgara.Children.Add(_sohbetPanel);

        var kok = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        kok.Children.Add(ust);
        kok.Children.Add(_izgara);
        Content = kok;

        _yonetici.KareGeldi += KareGeldi;
        _yonetici.OturumBitti += Bitti;
        _yonetici.SohbetGeldi += SohbetGeldi;
        _yonetici.EkranGuncellendi += EkranGuncellendi;
        // Uzak taraftan gelen pano → burada uygula.
        _yonetici.PanoGeldi += PanoGeldi;
        // Dosya aktarım bildirimleri (UI thread'inde sohbet paneline yaz).
        _yonetici.Dosya.Baslama += DosyaBasladi;
        _yonetici.Dosya.DosyaAlindi += DosyaAlindi;

        // Girdileri yakala (görüntü odaktayken).
        _gorunum.Focusable = true;
        // Focus and clipboard sync wait until the window is open; until then _pano stays null, and
        // PanoGeldi ignores incoming clipboard data.
        Opened += (_, _) =>
        {
            _gorunum.Focus();
            // Local clipboard changes are sent to the remote side through this callback.
            _pano = new PanoSenkron(this, async m => await _yonetici.PanoGonderAsync(m));
            _pano.Basla();
        };
    }

    private Button Dugme(string yazi, Color renk)
    {
        return new Button { Content = yazi, Margin = new Thickness(6, 6), Padding = new Thickness(12, 6), Background = new SolidColorBrush(renk), Foreground = Brushes.White };
    }

    /// <summary>Monitör butonu (0 = tümü) — akışı o monitöre göre iste.</summary>
    private Button MonitorDugme(string yazi, int monitor)
    {
        var b = new Button { Content = yazi, Margin = new Thickness(2, 6), Padding = new Thickness(10, 6), Background = new SolidColorBrush(Teal), Foreground = Brushes.White };
        b.Click += async (_, _) =>
        {
            _akis = _akis with { Monitor = monitor };
            await _yonetici.AkisAyarlaAsync(_akis);
        };
        return b;
    }

    /// <summary>Kombinasyonu uzak PC'ye gönderir.</summary>
    private async Task KomboGonder(params int[] vk)
    {
        // Focus returns to the view so later keystrokes go to the remote side rather than the
        // menu.
        _gorunum.Focus();
        // Each send is awaited so the events stay in order, e.g. codes {A, B, C} go out as press
        // A, B, C, then release C, B, A.
        foreach (var k in vk)
            await _yonetici.GirisGonderAsync(new GirisOlay(GirisTur.KlavyeBasildi, 0, 0, 0, 0, k));
        for (var i = vk.Length - 1; i >= 0; i--)
            await _yonetici.GirisGonderAsync(new GirisOlay(GirisTur.KlavyeBirakildi, 0, 0, 0, 0, vk[i]));
    }

    private void SohbetAcKapat()
    {
        // A single flag drives both visibility and focus, so the chat box gets focus when the
        // panel opens and the view gets it back when it closes.
        _sohbetAcik = !_sohbetAcik;
        _sohbetPanel.IsVisible = _sohbetAcik;
        if (_sohbetAcik) _sohbetGiris.Focus(); else _gorunum.Focus();
    }

    private async Task SohbetYolla()
    {
        // Null or whitespace-only input sends nothing; the box is cleared and the message shown
        // before sending, so a failure appears as a separate notice under it.
        var metin = (_sohbetGiris.Text ?? "").Trim();
        if (metin.Length == 0) return;
        _sohbetGiris.Text = "";
        SohbetEkle("Siz", metin, true);
        try { await _yonetici.SohbetGonderAsync(metin); }
        catch (Exception ex) { Bildir("Mesaj gönderilemedi: " + ex.Message, true); }
    }

    private void SohbetGeldi(Sohbet s) => Dispatcher.UIThread.Post(() =>
    {
        // An incoming message opens the panel if it is closed, so it is never added out of sight.
        if (!_sohbetAcik) SohbetAcKapat();
        SohbetEkle("Karşı taraf", s.Metin, false);
    });

    private void SohbetEkle(string kim, string metin, bool ben)
    {
        var cerceve = new Border
        {
            Background = new SolidColorBrush(ben ? Teal : Color.FromRgb(225, 232, 234)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 6),
            HorizontalAlignment = ben ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left,
        };
        var metinKutu = new TextBlock
        {
            Text = metin,
            Foreground = ben ? Brushes.White : new SolidColorBrush(Koyu),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 200,
        };
        cerceve.Child = metinKutu;
        _sohbetListe.Children.Add(cerceve);
        // Scrolling is posted at Background priority so it runs after layout has measured the new
        // bubble.
        Dispatcher.UIThread.Post(() => _sohbetKaydir.ScrollToEnd(), DispatcherPriority.Background);
    }

    private void Bildir(string metin, bool ben = false)
    {
        // With ben true the notice is drawn like one's own message (right-aligned, teal);
        // otherwise it looks like an incoming one.
        if (!_sohbetAcik) SohbetAcKapat();
        SohbetEkle(ben ? "Siz" : "Sistem", metin, ben);
    }

    /// <summary>Dosya seçip karşı tarafa gönderir.</summary>
    private async Task DosyaSecGonder()
    {
        try
        {
            // Only one file can be picked; a cancelled picker returns an empty list, and a file
            // with no local path is dropped without notice.
            var dosyalar = await StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions { Title = "Karşı tarafa gönderilecek dosya", AllowMultiple = false });
            if (dosyalar.Count == 0) return;
            var yol = dosyalar[0].TryGetLocalPath();
            if (yol is null) return;
            Bildir($"Dosya gönderiliyor: {Path.GetFileName(yol)}", true);
            await _yonetici.DosyaGonderAsync(yol);
            Bildir("Dosya gönderildi.", true);
        }
        catch (Exception ex)
        {
            // Errors from the picker and from the send both end up here as a chat notice.
            Bildir($"Dosya gönderilemedi: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Sizes of at least 1 MiB show one decimal in MB; smaller ones use integer KB, e.g. 1536 bytes
    /// gives "1 KB" and 1572864 gives "1.5 MB".
    /// </summary>
    private static string Boyut(long b) => b >= 1024 * 1024 ? $"{b / 1024.0 / 1024:0.#} MB" : $"{b / 1024} KB";

    private void KareGeldi(Kare k) => Dispatcher.UIThread.Post(() => _gorunum.ParcaUygula(k));
    private void EkranGuncellendi(EkranBilgi e) => Dispatcher.UIThread.Post(() => _gorunum.Baslat(e));
    private void PanoGeldi(Pano p) => Dispatcher.UIThread.Post(async () =>
    {
        if (_pano != null) await _pano.Uygula(p.Metin);
    });
    private void DosyaBasladi(string ad, long boyut) =>
        Dispatcher.UIThread.Post(() => Bildir($"Dosya alınıyor: {ad} ({Boyut(boyut)})"));
    private void DosyaAlindi(string yol) =>
        Dispatcher.UIThread.Post(() => Bildir("Dosya İndirilenler'e kaydedildi: " + Path.GetFileName(yol)));
    /// <summary>
    /// Session end shows the reason and closes the window, which then runs OnClosed.
    /// </summary>
    private void Bitti(string sebep) => Dispatcher.UIThread.Post(() => { _bilgi.Text = "Bağlantı bitti: " + sebep; Close(); });

    // Kısayol kombinasyonları (Ctrl/Alt basılıyken) metne düşmez; olduğu gibi gider.
    private static bool Kisayol(KeyModifiers m) =>
        m.HasFlag(KeyModifiers.Control) || m.HasFlag(KeyModifiers.Alt);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While the chat box has focus, keys stay local so typing a message does not reach the
        // remote side.
        if (_sohbetGiris.IsFocused) return;             // metin yazarken gitme
        var vk = Tuslar.Vk(e.Key);
        // A result of 0 means the key has no code in Tuslar, so it is not sent.
        if (vk == 0) return;
        var ozel = e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;
        // Modifier keys are always sent, and so is a key pressed with Ctrl or Alt, as a shortcut;
        // a plain typing key is left to OnTextInput so the character is not sent twice.
        if (!ozel && Tuslar.YaziTusu(e.Key) && !Kisayol(e.KeyModifiers)) return;
        _ = _yonetici.GirisGonderAsync(new GirisOlay(GirisTur.KlavyeBasildi, 0, 0, 0, 0, vk));
        e.Handled = true;
    }

    /// <summary>
    /// Uses the same filtering as OnKeyDown, so every press that was sent gets a matching release.
    /// </summary>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (_sohbetGiris.IsFocused) return;
        var vk = Tuslar.Vk(e.Key);
        if (vk == 0) return;
        var ozel = e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;
        if (!ozel && Tuslar.YaziTusu(e.Key) && !Kisayol(e.KeyModifiers)) return;
        _ = _yonetici.GirisGonderAsync(new GirisOlay(GirisTur.KlavyeBirakildi, 0, 0, 0, 0, vk));
        e.Handled = true;
    }

    // Yazı karakterleri (ö, ş, ı, ğ, ü, ç, ^, ', @, €, ~ vb. dahil), keycode haritasına bağlı
    // olmadan, OS'un kendi çözüp bize verdiği metin olarak uzak tarafa yazılır.
    protected override void OnTextInput(TextInputEventArgs e)
    {
        if (_sohbetGiris.IsFocused) return;
        if (!string.IsNullOrEmpty(e.Text))
            _ = _yonetici.GirisGonderAsync(new GirisOlay(GirisTur.Metin, 0, 0, 0, 0, Text: e.Text));
        // Marked handled even for empty text, so text input never goes on to other handling while
        // the view is in use.
        e.Handled = true;
    }

    protected override async void OnClosed(EventArgs e)
    {
        // Clipboard watching stops before the handlers are removed; _pano is null if the window
        // never opened.
        _pano?.Dur();   // panoyu dinlemeyi bırak
        _yonetici.KareGeldi -= KareGeldi;
        _yonetici.OturumBitti -= Bitti;
        _yonetici.SohbetGeldi -= SohbetGeldi;
        _yonetici.EkranGuncellendi -= EkranGuncellendi;
        _yonetici.PanoGeldi -= PanoGeldi;
        _yonetici.Dosya.Baslama -= DosyaBasladi;
        _yonetici.Dosya.DosyaAlindi -= DosyaAlindi;
        // The session is ended only after every handler is removed, so events that arrive late do
        // not reach this window.
        await _yonetici.BitirAsync();
        base.OnClosed(e);
    }
}
