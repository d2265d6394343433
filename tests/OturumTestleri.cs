using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using GalmeTro.Ajan;
using GalmeTro.Shared;

namespace GalmeTro.Ajan.Testler;

/// <summary>Stand-in sunucuyu alt süreç olarak başlatır; testler ajanla yöneticiyi ona bağlar.</summary>
public sealed class Sunucu : IDisposable
{
    public static readonly string Kok = KokBul();
    private readonly Process _surec;
    public readonly string Adres;

    public Sunucu() : this(null) { }

    /// <summary>klasor verilirse sunucu güncellemeyi (surum.txt ve program dosyası) oradan sunar.</summary>
    internal Sunucu(string? klasor)
    {
        var port = BosPort();
        Adres = "http://127.0.0.1:" + port;
        var dll = Path.Combine(Kok, "stubs/RelaySunucu/bin/Debug/net10.0/RelaySunucu.dll");
        _surec = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --Port {port}" + (klasor is null ? "" : $" --GuncellemeKlasoru \"{klasor}\"")) { RedirectStandardOutput = true, WorkingDirectory = Kok })!;
        _surec.BeginOutputReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(Adres).Wait(); return; } catch { Thread.Sleep(200); }
        }
    }

    /// <summary>Şu an kimsenin dinlemediği bir yerel port.</summary>
    public static int BosPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    private static string KokBul()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "Destia.sln"))) d = d.Parent;
        return d.FullName;
    }

    public void Dispose() { _surec.Kill(true); _surec.WaitForExit(); }
}

[Collection("ev")]
public class OturumTestleri(Sunucu sunucu) : IClassFixture<Sunucu>
{
    public static async Task<T> Bekle<T>(TaskCompletionSource<T> t) =>
        await t.Task.WaitAsync(TimeSpan.FromSeconds(30));

    [Fact]
    public async Task Onaylanan_oturum_ekrani_sohbeti_panoyu_dosyayi_tasir_ve_bitince_hazira_doner()
    {
        using var ev = new GeciciEv();
        var ajan = new UzakAjan(sunucu.Adres) { OnayGerek = i => Task.FromResult(i.TeknisyenAd == "Ali") };
        var sohbet = new TaskCompletionSource<string>(); var pano = new TaskCompletionSource<string>();
        var dosya = new TaskCompletionSource<string>();
        ajan.SohbetGeldi += s => sohbet.TrySetResult(s.Metin);
        ajan.Dosya.DosyaAlindi += y => dosya.TrySetResult(y);
        await ajan.BaslatAsync();
        Assert.Equal(AjanDurum.Hazir, ajan.Durum);
        Assert.Equal(Kimlik.Uzunluk, ajan.Id!.Length);

        await using var yon = new UzakYonetici(sunucu.Adres);
        var basladi = new TaskCompletionSource<OturumBasladi>(); var kare = new TaskCompletionSource<Kare>();
        yon.OturumBasladi += o => basladi.TrySetResult(o);
        yon.KareGeldi += k => kare.TrySetResult(k);
        yon.PanoGeldi += p => pano.TrySetResult(p.Metin);
        await yon.BaslatAsync();
        Assert.True((await yon.GirisAsync("Ali", "", "")).Basarili);
        await yon.OturumAcAsync("", ajan.Id);

        await Bekle(basladi);
        // Ajan ilk kareyi ancak DestekVeriliyor'a geçtikten sonra gönderir.
        Assert.True((await Bekle(kare)).TamKare);
        Assert.Equal(AjanDurum.DestekVeriliyor, ajan.Durum);
        await yon.SohbetGonderAsync("merhaba");
        Assert.Equal("merhaba", await Bekle(sohbet));
        await ajan.PanoGonderAsync("kopya");
        Assert.Equal("kopya", await Bekle(pano));
        var kaynak = Path.Combine(ev.Yol, "rapor.txt");
        File.WriteAllText(kaynak, "içerik");
        await yon.DosyaGonderAsync(kaynak);
        Assert.Equal("içerik", File.ReadAllText(await Bekle(dosya)));

        await yon.BitirAsync();
        for (var i = 0; i < 50 && ajan.Durum != AjanDurum.Hazir; i++) await Task.Delay(100);
        Assert.Equal(AjanDurum.Hazir, ajan.Durum);

        // Yeniden başlayan ajan kayıtlı numarasını geri alır.
        var id = ajan.Id;
        await ajan.DisposeAsync();
        await using var yeniden = new UzakAjan(sunucu.Adres);
        await yeniden.BaslatAsync();
        Assert.Equal(id, yeniden.Id);
    }

    [Fact]
    public async Task Reddedilen_ya_da_bilinmeyen_numara_sebebiyle_reddedilir()
    {
        using var ev = new GeciciEv();
        await using var ajan = new UzakAjan(sunucu.Adres) { OnayGerek = _ => Task.FromResult(false) };
        await ajan.BaslatAsync();
        await using var yon = new UzakYonetici(sunucu.Adres);
        await yon.BaslatAsync();
        foreach (var (id, sebep) in new[] { (ajan.Id!, "reddedildi"), ("000000000", "yok") })
        {
            var red = new TaskCompletionSource<string>();
            Action<string> h = s => red.TrySetResult(s);
            yon.OturumReddedildi += h;
            await yon.OturumAcAsync("", id);
            Assert.Contains(sebep, await Bekle(red));
            yon.OturumReddedildi -= h;
        }
        Assert.Equal(AjanDurum.Hazir, ajan.Durum);
        // Pencere, çağrı dönmeden gelen reddi de yazar ve düğmeyi yeniden açar.
        Assert.Contains("yok", await PenceredenBaglan(sunucu.Adres, "000000000"));
    }

    [Fact]
    public async Task Ulasilamayan_sunucu_sebebiyle_bildirilir_durum_bildirimi_ezmez()
    {
        var kapali = "http://127.0.0.1:" + Sunucu.BosPort();
        await using var ajan = new UzakAjan(kapali);
        var bildirim = 0;
        ajan.Degisti += () => bildirim++;
        var hata = await Assert.ThrowsAnyAsync<Exception>(ajan.BaslatAsync);
        Assert.Contains("Connection refused", hata.Message);
        // Pencere sebebi kırmızı yazar; bir durum bildirimi sonradan onu ezerdi.
        Assert.Equal(0, bildirim);
        // Pencerenin Bağlan'ı da sebebi yazar; hata programı düşürmez, düğme yeniden açılır.
        using var ev = new GeciciEv();
        Assert.Contains("Connection refused", await PenceredenBaglan(kapali, "123456789"));
    }

    private static readonly HeadlessUnitTestSession Arayuz = HeadlessUnitTestSession.StartNew(typeof(App));

    /// <summary>
    /// Ana pencereyi başsız açar, ajan başlayınca numarayı yazıp Bağlan'a basar; düğme yeniden
    /// açılınca bağlantı durum satırını verir.
    /// </summary>
    private static Task<string> PenceredenBaglan(string adres, string numara) => Arayuz.Dispatch(async () =>
    {
        Environment.SetEnvironmentVariable("DESTIA_SUNUCU", adres);
        var p = new AnaPencere();
        p.Show();
        var yigin = (StackPanel)p.Content!;
        var dugme = yigin.Children.OfType<Button>().First(b => "Bağlan".Equals(b.Content));
        var satir = (TextBlock)yigin.Children[yigin.Children.IndexOf(dugme) + 1];
        for (var i = 0; i < 300 && satir.Text != "Karşı tarafın numarasını girip Bağlan'a basın."; i++) await Task.Delay(100);
        yigin.Children.OfType<TextBox>().First().Text = numara;
        dugme.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var i = 0; i < 300 && !dugme.IsEnabled; i++) await Task.Delay(100);
        Environment.SetEnvironmentVariable("DESTIA_SUNUCU", null);
        p.Close();
        return satir.Text ?? "";
    }, CancellationToken.None);
}

/// <summary>Ayar ve İndirilenler için geçici bir HOME.</summary>
public sealed class GeciciEv : IDisposable
{
    public readonly string Yol = Directory.CreateTempSubdirectory("destia-ev").FullName;
    private readonly string? _eski = Environment.GetEnvironmentVariable("HOME");
    public GeciciEv()
    {
        Environment.SetEnvironmentVariable("HOME", Yol);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _eski);
        try { Directory.Delete(Yol, true); } catch { }
    }
}
