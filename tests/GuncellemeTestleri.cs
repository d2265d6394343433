using System.Diagnostics;

namespace GalmeTro.Ajan.Testler;

[Collection("ev")]
public class GuncellemeTestleri
{
    [Fact]
    public async Task Yayimlanan_eski_surum_yenisiyle_yer_degistirir_ve_yenisi_guncel_olarak_acilir()
    {
        // Yayın, NuGet önbelleği gerçek HOME'da kalsın diye geçici HOME'dan önce yapılır.
        var yayin = Directory.CreateTempSubdirectory("destia-yayin").FullName;
        string Yayimla(string surum)
        {
            var cikti = Path.Combine(yayin, surum);
            var p = Process.Start("dotnet", ["publish", Path.Combine(Sunucu.Kok, "src"), "--use-current-runtime", "-p:PublishSingleFile=true",
                "--self-contained", "false", "-p:Version=" + surum, "-o", cikti, "-v", "q", "-nodeReuse:false"])!;
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return Path.Combine(cikti, "Destia");
        }
        var eski = Yayimla("1.0.0");
        var yeni = Yayimla("2.0.0");
        using var ev = new GeciciEv();
        var klasor = Directory.CreateDirectory(Path.Combine(ev.Yol, "guncelleme")).FullName;
        File.Copy(yeni, Path.Combine(klasor, "Destia"));
        File.WriteAllText(Path.Combine(klasor, "surum.txt"), "2.0.0");
        using var sunucu = new Sunucu(klasor);

        var bilgi = new ProcessStartInfo(eski) { Environment = { ["DESTIA_SUNUCU"] = sunucu.Adres } };
        using var surec = Process.Start(bilgi)!;
        Assert.True(surec.WaitForExit(60_000));
        Assert.Equal(File.ReadAllBytes(yeni), File.ReadAllBytes(eski));

        // Yerine geçen 2.0.0 kendini güncel bulur ve arayüzü açar.
        var gunluk = Path.Combine(ev.Yol, ".local/share/GalmeTro/gunluk/hata.log");
        string YeniAcilis() => File.Exists(gunluk) ? File.ReadAllText(gunluk).Split("sürüm=2.0.0").Last() : "";
        try
        {
            for (var i = 0; i < 150 && !YeniAcilis().Contains("arayüz başlıyor"); i++) await Task.Delay(200);
            Assert.Contains("arayüz başlıyor", YeniAcilis());
        }
        finally
        {
            foreach (var p in Process.GetProcessesByName("Destia").Where(p => p.MainModule?.FileName == eski)) p.Kill();
            Directory.Delete(yayin, true);
        }
    }
}
