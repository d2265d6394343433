// STAND-IN: Destia'nın aktarma sunucusunun yerine geçen küçük, çalışan bir sunucu. Durumu bellekte tutar.
// Ayarlar: Port (varsayılan 5080), GuncellemeKlasoru (surum.txt ve yeni program dosyası).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using GalmeTro.Shared;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["Port"] ?? "5080"}");
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 16 << 20).AddMessagePackProtocol();
builder.Services.AddSingleton<Merkez>();
var app = builder.Build();
if (builder.Configuration["GuncellemeKlasoru"] is { } klasor)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(klasor)),
        RequestPath = "/guncelleme",
        ServeUnknownFileTypes = true,
    });
app.MapHub<UzakHub>("/uzakhub");
app.Run();

public sealed class Ajan
{
    public required string Id;
    public required string Sifre;
    public string? Baglanti;
    public EkranBilgi Ekran = new(1, 1, 1);
    public bool Mesgul;
}

public sealed record Oturum(string Id, string Ajan, string AjanBaglanti, string Yonetici);

public sealed class Merkez
{
    public readonly ConcurrentDictionary<string, Ajan> Ajanlar = new();
    public readonly ConcurrentDictionary<string, string> Adlar = new();
    public readonly ConcurrentDictionary<string, Oturum> Oturumlar = new();
}

public sealed class UzakHub(Merkez m, IHubContext<UzakHub> baglam) : Hub
{
    public AjanKayit AjanKayit(AjanKayit k)
    {
        lock (m)
        {
            if (k.Id is null || !m.Ajanlar.TryGetValue(k.Id, out var a) || a.Sifre != k.Sifre)
            {
                string id;
                do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                while (m.Ajanlar.ContainsKey(id));
                a = m.Ajanlar[id] = new Ajan { Id = id, Sifre = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
            }
            a.Baglanti = Context.ConnectionId;
            a.Ekran = k.Ekran ?? a.Ekran;
            return new AjanKayit(a.Id, a.Sifre, a.Ekran);
        }
    }

    public GirisSonuc TeknisyenGiris(TeknisyenGiris g)
    {
        m.Adlar[Context.ConnectionId] = g.KullaniciAdi;
        return new GirisSonuc(true);
    }

    public BaglanSonuc Baglan(BaglanIstek istek)
    {
        var oturum = Guid.NewGuid().ToString("N");
        var yonetici = Context.ConnectionId;
        var ad = m.Adlar.GetValueOrDefault(yonetici, "");
        // Hemen işlenir: bilinmeyen numaranın reddi bu yanıttan önce gider.
        _ = OnaySorAsync(oturum, yonetici, ad, istek.Id);
        return new BaglanSonuc(oturum);
    }

    private async Task OnaySorAsync(string oturum, string yonetici, string ad, string id)
    {
        var yon = baglam.Clients.Client(yonetici);
        Ajan? a;
        string? sebep = null;
        lock (m)
        {
            if (!m.Ajanlar.TryGetValue(id, out a)) sebep = "Bu numarada bir bilgisayar yok.";
            else if (a.Baglanti is null) sebep = "Bilgisayar şu anda çevrimdışı.";
            else if (a.Mesgul) sebep = "Bilgisayar şu anda başka bir oturumda.";
            else a.Mesgul = true;
        }
        if (sebep is null)
        {
            var evet = false;
            var ajanBaglanti = a!.Baglanti!;
            try
            {
                using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                evet = await baglam.Clients.Client(ajanBaglanti).InvokeAsync<bool>("OnayIste", new OnayIstek(ad, ""), sure.Token);
            }
            catch { /* yanıt yok */ }
            if (evet && a.Baglanti == ajanBaglanti)
            {
                m.Oturumlar[oturum] = new Oturum(oturum, a.Id, ajanBaglanti, yonetici);
                var basladi = new OturumBasladi(oturum, a.Ekran);
                await baglam.Clients.Client(ajanBaglanti).SendAsync("OturumBasladi", basladi);
                await yon.SendAsync("OturumBasladi", basladi);
                return;
            }
            a.Mesgul = false;
            sebep = "Bağlantı isteği reddedildi.";
        }
        await yon.SendAsync("OturumReddedildi", oturum, sebep);
    }

    /// <summary>Arayanın oturumdaki karşı tarafı; arayan oturumda değilse null.</summary>
    private IClientProxy? Karsi(string oturum, bool yalnizAjandan = false, bool yalnizYoneticiden = false)
    {
        if (!m.Oturumlar.TryGetValue(oturum, out var o)) return null;
        var c = Context.ConnectionId;
        if (c == o.AjanBaglanti && !yalnizYoneticiden) return Clients.Client(o.Yonetici);
        if (c == o.Yonetici && !yalnizAjandan) return Clients.Client(o.AjanBaglanti);
        return null;
    }

    public Task Kare(string oturum, Kare k) => Karsi(oturum, yalnizAjandan: true)?.SendAsync("Kare", oturum, k) ?? Task.CompletedTask;

    public Task EkranGuncellendi(string oturum, EkranBilgi e) =>
        Karsi(oturum, yalnizAjandan: true)?.SendAsync("EkranGuncellendi", new EkranGuncellendi(oturum, e)) ?? Task.CompletedTask;

    public Task GirisGonder(string oturum, GirisOlay g) => Karsi(oturum, yalnizYoneticiden: true)?.SendAsync("GirisGonder", oturum, g) ?? Task.CompletedTask;

    public Task AkisAyarla(string oturum, AkisAyar a) => Karsi(oturum, yalnizYoneticiden: true)?.SendAsync("AkisAyarla", oturum, a) ?? Task.CompletedTask;

    public Task Sohbet(string oturum, string metin) => Karsi(oturum)?.SendAsync("Sohbet", new Sohbet(oturum, metin)) ?? Task.CompletedTask;

    public Task Pano(string oturum, string metin) => Karsi(oturum)?.SendAsync("Pano", new Pano(oturum, metin)) ?? Task.CompletedTask;

    public Task DosyaBasla(string oturum, string dosyaId, string ad, long boyut) =>
        Karsi(oturum)?.SendAsync("DosyaBasla", new DosyaBasla(oturum, dosyaId, ad, boyut)) ?? Task.CompletedTask;

    public Task DosyaParca(string oturum, string dosyaId, byte[] veri) =>
        Karsi(oturum)?.SendAsync("DosyaParca", new DosyaParca(oturum, dosyaId, veri)) ?? Task.CompletedTask;

    public Task DosyaBitti(string oturum, string dosyaId, bool basarili) =>
        Karsi(oturum)?.SendAsync("DosyaBitti", new DosyaBitti(oturum, dosyaId, basarili)) ?? Task.CompletedTask;

    public Task Bitir(string oturum) => Karsi(oturum) is null ? Task.CompletedTask : SonlandirAsync(m.Oturumlar[oturum], "Karşı taraf bağlantıyı kesti.");

    public override async Task OnDisconnectedAsync(Exception? hata)
    {
        var c = Context.ConnectionId;
        m.Adlar.TryRemove(c, out _);
        foreach (var a in m.Ajanlar.Values.Where(a => a.Baglanti == c)) a.Baglanti = null;
        foreach (var o in m.Oturumlar.Values.Where(o => o.AjanBaglanti == c || o.Yonetici == c).ToList())
            await SonlandirAsync(o, "Karşı tarafın bağlantısı koptu.");
        await base.OnDisconnectedAsync(hata);
    }

    /// <summary>Oturumu kapatır ve iki tarafa OturumBitti gönderir (kapanmış bağlantıya gönderim yok sayılır).</summary>
    private async Task SonlandirAsync(Oturum o, string sebep)
    {
        if (!m.Oturumlar.TryRemove(o.Id, out _)) return;
        if (m.Ajanlar.TryGetValue(o.Ajan, out var a)) a.Mesgul = false;
        var bitti = new OturumBitti(o.Id, sebep);
        await baglam.Clients.Clients(o.AjanBaglanti, o.Yonetici).SendAsync("OturumBitti", bitti);
    }
}
