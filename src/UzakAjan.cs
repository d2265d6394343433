using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>
/// Ajan tarafı: sunucuya numarasıyla kaydolur, bağlantı isteğini OnayGerek'e sorar, oturumda
/// ekranı akıtır, gelen fare/klavyeyi uygular; sohbet, pano ve dosyaları iki yönde taşır.
/// </summary>
public sealed class UzakAjan : IAsyncDisposable
{
    private readonly HubConnection _hub;
    private string? _oturum;
    private AkisAyar _akis = new(8, 55, 1600, 1);
    private CancellationTokenSource? _akisIptal;
    private EkranYakala? _yakala;
    private Girdi? _girdi;
    private EkranBilgi _ekran = new(1, 1, 1);
    public readonly DosyaAlici Dosya = new();

    public string? Id { get; private set; }
    public AjanDurum Durum { get; private set; } = AjanDurum.Basliyor;
    public string DurumMetni => Durum switch
    {
        AjanDurum.Basliyor => "Sunucuya bağlanılıyor…",
        AjanDurum.Hazir => "Hazır: bağlantı isteği bekleniyor.",
        AjanDurum.Baglaniyor => "Bağlantı isteği onay bekliyor…",
        AjanDurum.DestekVeriliyor => "Destek veriliyor: ekranınız paylaşılıyor.",
        _ => "Sunucu bağlantısı koptu, yeniden deneniyor…",
    };

    public event Action? Degisti;
    public Func<OnayIstek, Task<bool>>? OnayGerek;
    public event Action<Sohbet>? SohbetGeldi;
    public event Action<Pano>? PanoGeldi;

    public UzakAjan(string sunucu)
    {
        _hub = new HubConnectionBuilder()
            .WithUrl(sunucu.TrimEnd('/') + "/uzakhub")
            .AddMessagePackProtocol()
            .WithAutomaticReconnect()
            .Build();

        _hub.On<OnayIstek, bool>("OnayIste", async istek =>
        {
            Ayarla(AjanDurum.Baglaniyor);
            var evet = OnayGerek is { } sor && await sor(istek);
            if (!evet) Ayarla(AjanDurum.Hazir);
            return evet;
        });
        _hub.On<OturumBasladi>("OturumBasladi", o => { _oturum = o.Oturum; Ayarla(AjanDurum.DestekVeriliyor); AkisBaslat(o.Oturum); });
        _hub.On<OturumBitti>("OturumBitti", o => { if (o.Oturum == _oturum) Bitir(); });
        _hub.On<string, AkisAyar>("AkisAyarla", (oturum, a) => { if (oturum == _oturum) _akis = a; });
        _hub.On<string, GirisOlay>("GirisGonder", (oturum, g) =>
        {
            if (oturum != _oturum || _yakala is not { } y) return;
            try { (_girdi ??= new Girdi()).Uygula(g, y.Alan()); } catch { /* uygulanamadı */ }
        });
        _hub.On<Sohbet>("Sohbet", s => { if (s.Oturum == _oturum) SohbetGeldi?.Invoke(s); });
        _hub.On<Pano>("Pano", p => { if (p.Oturum == _oturum) PanoGeldi?.Invoke(p); });
        _hub.On<DosyaBasla>("DosyaBasla", b => { if (b.Oturum == _oturum) Dosya.Basla(b); });
        _hub.On<DosyaParca>("DosyaParca", p => { if (p.Oturum == _oturum) Dosya.Parca(p); });
        _hub.On<DosyaBitti>("DosyaBitti", e => { if (e.Oturum == _oturum) Dosya.Bitti(e); });
        _hub.Reconnecting += _ => { Bitir(); Ayarla(AjanDurum.Kopuk); return Task.CompletedTask; };
        _hub.Reconnected += async _ => await KaydolAsync();
        _hub.Closed += _ => { Bitir(); Ayarla(AjanDurum.Kopuk); return Task.CompletedTask; };
    }

    public async Task BaslatAsync()
    {
        try { using var y = new EkranYakala(); _ekran = y.Bilgi(); } catch { /* ekran yok */ }
        // İlk başlatma hatası bildirim doğurmaz: sebebini çağıran gösterir (sonra işlenen bir
        // bildirim onu ezerdi); Kopuk yalnız kurulmuş bağlantı koptuğunda, yeniden denenirken.
        await _hub.StartAsync();
        await KaydolAsync();
    }

    private async Task KaydolAsync()
    {
        var (id, sifre) = Ayar.Yukle();
        var k = await _hub.InvokeAsync<AjanKayit>("AjanKayit", new AjanKayit(id, sifre, _ekran));
        if (k.Id is { } yeniId && k.Sifre is { } yeniSifre) Ayar.Kaydet(yeniId, yeniSifre);
        Id = k.Id;
        Ayarla(AjanDurum.Hazir);
    }

    private void Ayarla(AjanDurum d)
    {
        Durum = d;
        Degisti?.Invoke();
    }

    /// <summary>İlk kare tam, sonra değişen parçalar; çıktı boyutu değişince önce EkranGuncellendi.</summary>
    private void AkisBaslat(string oturum)
    {
        _akisIptal?.Cancel();
        var iptal = _akisIptal = new CancellationTokenSource();
        Task.Run(async () =>
        {
            try
            {
                using var y = _yakala = new EkranYakala();
                var duyurulan = (_ekran.Genislik, _ekran.Yukseklik);
                while (!iptal.IsCancellationRequested)
                {
                    var a = _akis;
                    var bas = Environment.TickCount64;
                    y.AzamiGenislik = a.AzamiGenislik;
                    y.Monitor = a.Monitor;
                    var parcalar = y.DegisenParcalar(a.Kalite);
                    if ((y.SonGenislik, y.SonYukseklik) != duyurulan)
                    {
                        duyurulan = (y.SonGenislik, y.SonYukseklik);
                        await _hub.SendAsync("EkranGuncellendi", oturum, new EkranBilgi(y.SonGenislik, y.SonYukseklik, _ekran.MonitorSayisi), iptal.Token);
                    }
                    foreach (var k in parcalar) await _hub.SendAsync("Kare", oturum, k, iptal.Token);
                    var bekle = 1000 / Math.Max(1, a.Fps) - (int)(Environment.TickCount64 - bas);
                    await Task.Delay(Math.Max(10, bekle), iptal.Token);
                }
            }
            catch { /* akış bitti */ }
            finally { _yakala = null; }
        });
    }

    private void Bitir()
    {
        _akisIptal?.Cancel();
        if (_oturum is null) return;
        _oturum = null;
        Ayarla(AjanDurum.Hazir);
    }

    public async Task SohbetGonderAsync(string metin)
    {
        if (_oturum is { } o) await _hub.SendAsync("Sohbet", o, metin);
    }

    public async Task PanoGonderAsync(string metin)
    {
        if (_oturum is { } o) { try { await _hub.SendAsync("Pano", o, metin); } catch { } }
    }

    public async Task DosyaGonderAsync(string yol)
    {
        if (_oturum is { } o) await DosyaAlici.Gonder(_hub, o, yol);
    }

    public async ValueTask DisposeAsync()
    {
        _akisIptal?.Cancel();
        _girdi?.Dispose();
        await _hub.DisposeAsync();
    }
}
