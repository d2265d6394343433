/*
 * Builds the agent's single window in code and connects it to two services. A UzakAjan publishes
 * this machine's number and asks the user to approve incoming support. A UzakYonetici, created on
 * the first attempt, opens sessions to another number. Every UzakAjan event is reposted through
 * Dispatcher.UIThread before it touches a control. Yenile redraws the number and status, and runs
 * clipboard sync only while support is being given. Chat messages and incoming-file notices share
 * one SohbetPenceresi that reopens on demand. Recent numbers from Ayar become one-click connect
 * buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>
/// Ajanın ana penceresi: numarayı gri değil, belirgin göster, kopyala kolay.
/// </summary>
public sealed class AnaPencere : Window
{
    /// <summary>
    /// The window's palette: Alt is the muted tone for hints and secondary links, and Turuncu marks
    /// the connect button.
    /// </summary>
    private static readonly Color Teal = Color.FromRgb(0x21, 0x76, 0x84);
    private static readonly Color Koyu = Color.FromRgb(0x1B, 0x3C, 0x44);
    private static readonly Color Turuncu = Color.FromRgb(0xFF, 0x42, 0x00);
    private static readonly Color Alt = Color.FromRgb(0x5D, 0x7A, 0x82);

    private readonly TextBlock _numara;
    private readonly TextBlock _durum;
    private readonly TextBox _uzakId;
    private readonly Button _baglan;
    /// <summary>
    /// Created only when the window opens, so code that may run earlier reaches it through null
    /// checks.
    /// </summary>
    private UzakAjan _ajan;
    /// <summary>
    /// Created on the first connect attempt and reused afterwards; GirisHazirlaAsync still starts
    /// it and logs in again on every attempt.
    /// </summary>
    private UzakYonetici _yonetici;
    private bool _girisYapildi;
    private readonly TextBlock _girisDurum;
    private readonly StackPanel _gecmisPanel;
    /// <summary>
    /// Null whenever no chat window is open; its Closed handler resets it, so the next message
    /// opens a fresh window.
    /// </summary>
    private SohbetPenceresi _sohbet;
    /// <summary>
    /// Created in BaslatAsync; Yenile switches it on and off according to the agent state.
    /// </summary>
    private PanoSenkron _pano;

    public AnaPencere()
    {
        _numara = new TextBlock
        {
            Text = "—",
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            // Monospace + iri puntolu numara: kopyalarken rahat okunur.
            FontFamily = new FontFamily("Consolas, monospace"),
            Foreground = new SolidColorBrush(Teal),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        _durum = new TextBlock
        {
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Koyu),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        _uzakId = new TextBox
        {
            Watermark = "123 456 789",
            FontFamily = new FontFamily("Consolas, monospace"),
            FontSize = 17
        };

        _baglan = new Button
        {
            Content = "Bağlan",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Turuncu),
            Foreground = Brushes.White,
            Padding = new Thickness(0, 11),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 8, 0, 0)
        };

        _girisDurum = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Alt),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        _gecmisPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };

        Title = "Destia";
        Width = 380;
        Height = 636;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Zemin açık buz tonu.
        Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF7, 0xF8));

        var yigin = new StackPanel { Margin = new Thickness(26, 18), Spacing = 4 };
        yigin.Children.Add(new TextBlock
        {
            Text = "Destia",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Koyu),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        yigin.Children.Add(Etiket("Bu bilgisayarın numarası", 14));
        yigin.Children.Add(_numara);
        yigin.Children.Add(new TextBlock
        {
            Text = "Destek almak için bu numarayı teknisyene söyleyin. Bağlanmak isteyeni onayladığınızda ekranınız paylaşılır.",
            FontSize = 11,
            Foreground = new SolidColorBrush(Alt),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });
        _durum.Margin = new Thickness(0, 8, 0, 0);
        yigin.Children.Add(_durum);
        yigin.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(0xD5, 0xE1, 0xE4)),
            Margin = new Thickness(0, 14, 0, 8)
        });
        yigin.Children.Add(new TextBlock
        {
            Text = "Uzak bilgisayara bağlan",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Koyu),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        yigin.Children.Add(Etiket("Numara", 12));
        yigin.Children.Add(_uzakId);
        yigin.Children.Add(_baglan);
        _girisDurum.Margin = new Thickness(0, 6, 0, 0);
        yigin.Children.Add(_girisDurum);
        yigin.Children.Add(_gecmisPanel);
        // Sürekli destek: bu bilgisayara kur ya da kaldır.
        var kuruluMu = Kurulum.KuruluMu();
        var kurDugme = new Button
        {
            Content = kuruluMu ? "Bu bilgisayardan kaldır" : "⤓ Bu bilgisayara kur (Windows açılınca kendi başlasın)",
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(kuruluMu ? Alt : Teal),
            FontSize = 12,
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(4)
        };
        kurDugme.Click += (_, _) => { if (kuruluMu) KaldirTikla(); else KurTikla(); };
        yigin.Children.Add(kurDugme);

        // Yönetici değilse: ekranındaki UAC/şifre istemlerini görebilmek için.
        if (!Sistem.YoneticiMi())
        {
            var yoneticiDugme = new Button
            {
                Content = "🛡 Yönetici olarak çalıştır (UAC/şifre ekranı için)",
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Alt),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                Padding = new Thickness(4)
            };
            // The window closes only when YoneticiyeYukselt returns true; on false it stays open
            // as before.
            yoneticiDugme.Click += (_, _) => { if (Kurulum.YoneticiyeYukselt()) Close(); };
            yigin.Children.Add(yoneticiDugme);
        }
        // Enter in the number box does the same as pressing Bağlan.
        Content = yigin; _uzakId.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) BaglanTikla(); };
        _baglan.Click += (_, _) => BaglanTikla();
        // Built once here, so the list shows what Ayar held when the window was created.
        GecmisYenile();

        // The returned task is not awaited; a failure to reach the server is caught inside
        // BaslatAsync and shown in the status line.
        Opened += (_, _) =>
        {
            BaslatAsync();
        };
    }

    /// <summary>
    /// Wires every UzakAjan event before starting it, so change notices, approval requests, chat,
    /// clipboard and file events are all handled once the connection is up. Each handler posts to
    /// the UI thread before touching controls.
    /// </summary>
    private async Task BaslatAsync()
    {
        _ajan = new UzakAjan(Program.Adres("https://support.example"));
        _ajan.Degisti += () => Dispatcher.UIThread.Post(Yenile);
        // Assigned rather than subscribed, so there is exactly one approver; OnaySorAsync answers
        // with the user's yes or no.
        _ajan.OnayGerek = OnaySorAsync;
        _ajan.SohbetGeldi += s => Dispatcher.UIThread.Post(() =>
        {
            SohbetGoster(s.Metin);
        });

        // Clipboard text from the other side is applied only when _pano exists.
        _ajan.PanoGeldi += p => Dispatcher.UIThread.Post(async () =>
        {
            if (_pano != null) await _pano.Uygula(p.Metin);
        });
        _ajan.Dosya.Baslama += (ad, _) => Dispatcher.UIThread.Post(() => SohbetGoster("Dosya alınıyor: " + ad));
        _ajan.Dosya.DosyaAlindi += yol => Dispatcher.UIThread.Post(() => SohbetGoster("Dosya İndirilenler'e kaydedildi: " + System.IO.Path.GetFileName(yol)));
        // Local clipboard changes go out through the agent; Yenile decides when this sync is
        // active.
        _pano = new PanoSenkron(this, async m => await _ajan.PanoGonderAsync(m));
        // A connection failure is shown in red (second argument true), and the prompt below is
        // still set, so connecting to another computer stays usable.
        try { await _ajan.BaslatAsync(); }
        catch (Exception e) { Durum("Sunucuya ulaşılamadı: " + e.Message, true); }
        _girisDurum.Text = "Karşı tarafın numarasını girip Bağlan'a basın.";
    }

    /// <summary>
    /// Runs on every Degisti notice with _ajan possibly null; the status turns red only in the
    /// Kopuk state.
    /// </summary>
    private void Yenile()
    {
        _numara.Text = Bicim.Id(_ajan?.Id);
        Durum(_ajan?.DurumMetni ?? "", _ajan?.Durum == AjanDurum.Kopuk);
        // Pano senkronu YALNIZ destek anında — kopyaladıklarımız sunucuda kalmasın (KVKK).
        if (_ajan?.Durum == AjanDurum.DestekVeriliyor) _pano?.Basla();
        else _pano?.Dur();
    }

    /// <summary>
    /// Posts instead of writing directly, so it can be called from any thread; hata picks red for
    /// errors and Koyu otherwise, and calls take effect in posting order.
    /// </summary>
    private void Durum(string metin, bool hata) => Dispatcher.UIThread.Post(() =>
    {
        _durum.Text = metin;
        _durum.Foreground = new SolidColorBrush(hata ? Color.FromRgb(0xC0, 0x39, 0x2B) : Koyu);
    });

    /// <summary>
    /// Rebuilds the list from scratch. When Ayar has no numbers, nothing is shown, not even the
    /// heading. Otherwise only the first five become buttons; for example, seven saved numbers give
    /// one heading and five buttons.
    /// </summary>
    private void GecmisYenile()
    {
        _gecmisPanel.Children.Clear();
        var gecmis = Ayar.Gecmis();
        if (gecmis.Length == 0) return;
        _gecmisPanel.Children.Add(new TextBlock { Text = "Son bağlanılanlar", FontSize = 11, Foreground = new SolidColorBrush(Alt), Margin = new Thickness(0, 2, 0, 2) });
        foreach (var n in gecmis.Take(5))
        {
            var dugme = new Button
            {
                Content = Bicim.Id(n),
                FontFamily = new FontFamily("Consolas, monospace"),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Koyu),
                Padding = new Thickness(10, 6)
            };
            // Each button puts its own formatted number into the box and connects as if it had
            // been typed.
            dugme.Click += (_, _) => { _uzakId.Text = Bicim.Id(n); BaglanTikla(); };
            _gecmisPanel.Children.Add(dugme);
        }
    }

    /// <summary>
    /// Keeps only ASCII digits, so spaces or dashes are ignored: "123 456 789" becomes "123456789",
    /// which is accepted only if nine is Kimlik.Uzunluk. Any other length makes the click do
    /// nothing.
    /// </summary>
    private async void BaglanTikla()
    {
        var id = new string(_uzakId.Text?.Where(char.IsAsciiDigit).ToArray() ?? []);
        if (id.Length != Kimlik.Uzunluk) return;
        // The button stays disabled until the server answers with a start or a rejection, or the
        // request fails.
        _baglan.IsEnabled = false;
        // Genel erişilebilir sunucuda herkes bağlanabilsin diye PIN istenmez —
        // erişim, hedef ekrandaki onayla verilir (TeamViewer modeli).

        try
        {
            await GirisHazirlaAsync();
            // Subscribed before the request, so an answer that comes before the call returns still
            // reaches them.
            _yonetici.OturumBasladi += Basladi;
            _yonetici.OturumReddedildi += Reddedildi;
            await _yonetici.OturumAcAsync("", id);
        }
        // An unreachable server or a failed login is shown like a rejection.
        catch (Exception e) { Reddedildi("Bağlanılamadı: " + e.Message); }

        // Both handlers unsubscribe themselves on the first answer, so a later attempt on the
        // reused _yonetici never runs this attempt's handlers. A start opens an IzlemePencere for
        // the session.
        void Basladi(OturumBasladi oturum) => Dispatcher.UIThread.Post(() =>
        {
            _yonetici.OturumBasladi -= Basladi;
            _yonetici.OturumReddedildi -= Reddedildi;
            Ayar.GecmiseEkle(id);
            new IzlemePencere(_yonetici, oturum, Bicim.Id(id)).Show();
            _girisDurum.Text = "Bağlantı açıldı.";
            _baglan.IsEnabled = true;
        });

        // Shows the server's rejection reason in place of the prompt and re-enables the button.
        void Reddedildi(string sebep) => Dispatcher.UIThread.Post(() =>
        {
            _yonetici.OturumBasladi -= Basladi;
            _yonetici.OturumReddedildi -= Reddedildi;
            _girisDurum.Text = sebep;
            _baglan.IsEnabled = true;
        });
    }

    /// <summary>
    /// Runs before every connect attempt: creates the manager once, then starts it and logs in with
    /// this machine's fingerprint and user name.
    /// </summary>
    private async Task GirisHazirlaAsync()
    {
        _girisDurum.Text = "Hazırlanıyor…";
        _yonetici ??= new UzakYonetici(Program.Adres("https://support.example"));
        await _yonetici.BaslatAsync();
        await _yonetici.GirisAsync(Environment.UserName, "", Sistem.ParmakIzi());
        _girisYapildi = true;
    }

    /// <summary>
    /// Brings this window forward and shows OnayPenceresi as its modal child on the UI thread; a
    /// dialog closed without a result gives false, which refuses the request.
    /// </summary>
    private async Task<bool> OnaySorAsync(OnayIstek istek)
    {
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var p = new OnayPenceresi(istek);
            Activate();
            return p.ShowDialog<bool>(this);
        });
    }

    /// <summary>
    /// Closes the window only after Kur returns; an exception keeps it open and shows the message
    /// in red.
    /// </summary>
    private void KurTikla()
    {
        try { Kurulum.Kur(); Close(); }
        catch (Exception e) { Durum("Kurulum yapılamadı: " + e.Message, true); }
    }

    /// <summary>
    /// Same pattern as KurTikla: close on success, red status on failure.
    /// </summary>
    private void KaldirTikla()
    {
        try { Kurulum.Kaldir(); Close(); }
        catch (Exception e) { Durum("Kaldırılamadı: " + e.Message, true); }
    }


    /// <summary>
    /// Opens the chat window if none is open, otherwise activates it, then appends the text with
    /// false as the second argument; a null text only shows the window. The send callbacks do
    /// nothing while _ajan is null.
    /// </summary>
    private void SohbetGoster(string metin)
    {
        if (_sohbet == null)
        {
            _sohbet = new SohbetPenceresi(async m => { if (_ajan != null) await _ajan.SohbetGonderAsync(m); }, async yol => { if (_ajan != null) await _ajan.DosyaGonderAsync(yol); });
            _sohbet.Closed += (_, _) => _sohbet = null;
            _sohbet.Show();
        }
        else _sohbet.Activate();
        if (metin != null) _sohbet.Ekle(metin, false);
    }

    /// <summary>
    /// Muted, centred caption with a small top margin, used for section and field labels.
    /// </summary>
    private static TextBlock Etiket(string metin, double boyut) => new() { Text = metin, FontSize = boyut, Foreground = new SolidColorBrush(Alt), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
}
