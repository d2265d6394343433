using System.Runtime.InteropServices;
using Avalonia.Input;
using GalmeTro.Ajan;
using GalmeTro.Shared;

namespace GalmeTro.Ajan.Testler;

[CollectionDefinition("ev", DisableParallelization = true)]
public class EvKoleksiyonu;

[Collection("ev")]
public class KuralTestleri
{
    [Fact]
    public void Numara_uclu_gruplanir_yoksa_cizgi()
    {
        Assert.Equal("123 456 789", Bicim.Id("123456789"));
        Assert.Equal("—", Bicim.Id(null));
        Assert.Equal("—", Bicim.Id(""));
    }

    [Fact]
    public void Tuslar_sanal_koda_ve_keysyme_cevrilir()
    {
        Assert.Equal(65, Tuslar.Vk(Key.A));
        Assert.Equal(0x61UL, Tuslar.VkKeysym(Tuslar.Vk(Key.A)));
        Assert.Equal(0xFFB5UL, Tuslar.VkKeysym(Tuslar.Vk(Key.NumPad5)));
        Assert.Equal(0xFFC9UL, Tuslar.VkKeysym(Tuslar.Vk(Key.F12)));
        Assert.Equal(0xFF0DUL, Tuslar.VkKeysym(Tuslar.Vk(Key.Enter)));
        Assert.Equal(0x2CUL, Tuslar.VkKeysym(Tuslar.Vk(Key.OemComma)));
        Assert.Equal(0, Tuslar.Vk(Key.Sleep));
        Assert.Equal(0UL, Tuslar.VkKeysym(0));
        Assert.True(Tuslar.YaziTusu(Key.OemComma));
        Assert.False(Tuslar.YaziTusu(Key.Enter));
    }

    [Fact]
    public void Dosya_temiz_adla_alinir_sinir_asilinca_ve_basarisizlikta_birakilir()
    {
        using var ev = new GeciciEv();
        var a = new DosyaAlici(); var alinan = new List<string>();
        a.DosyaAlindi += alinan.Add;
        a.Basla(new DosyaBasla("o", "1", "../../etc/passwd", 3));
        a.Parca(new DosyaParca("o", "1", [1, 2, 3]));
        a.Bitti(new DosyaBitti("o", "1", true));
        Assert.Equal(Path.Combine(ev.Yol, "Downloads", "passwd"), Assert.Single(alinan));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(alinan[0]));

        a.Basla(new DosyaBasla("o", "2", "passwd", 1));
        a.Parca(new DosyaParca("o", "2", [9]));
        a.Bitti(new DosyaBitti("o", "2", true));
        Assert.EndsWith("passwd (2)", alinan[1]);

        a.Basla(new DosyaBasla("o", "3", "buyuk", 1));
        a.Parca(new DosyaParca("o", "3", new byte[(1 << 20) + 2]));
        a.Bitti(new DosyaBitti("o", "3", true));
        a.Basla(new DosyaBasla("o", "4", "yarim", 1));
        a.Bitti(new DosyaBitti("o", "4", false));
        Assert.Equal(2, alinan.Count);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "galmetro-3.tmp")));
    }

    [Fact]
    public void Ayar_kaydedileni_geri_verir_gecmis_tekrarsiz_yeniden_eskiye()
    {
        using var ev = new GeciciEv();
        Assert.Equal((null, null), Ayar.Yukle());
        Ayar.Kaydet("123456789", "s1");
        Ayar.LisansKaydet("L", "Ad");
        Ayar.GecmiseEkle("111"); Ayar.GecmiseEkle("222"); Ayar.GecmiseEkle("111");
        Assert.Equal(("123456789", "s1"), Ayar.Yukle());
        Assert.Equal(("L", "Ad"), Ayar.LisansAd());
        Assert.Equal(["111", "222"], Ayar.Gecmis());
    }

    [Fact]
    public void Ekran_ilk_kare_tam_sonra_yalniz_degisen_parcalar()
    {
        using var y = new EkranYakala { AzamiGenislik = 640 };
        var ilk = Assert.Single(y.DegisenParcalar(50));
        Assert.True(ilk.TamKare);
        Assert.Equal(640, y.SonGenislik);
        Assert.Empty(y.DegisenParcalar(50));
        y.AzamiGenislik = 320;
        Assert.True(Assert.Single(y.DegisenParcalar(50)).TamKare);
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? ad);
    [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint d);
    [DllImport("libX11.so.6")]
    private static extern bool XQueryPointer(nint d, nint w, out nint kok, out nint cocuk, out int kx, out int ky, out int px, out int py, out uint m);

    [Fact]
    public void Girdi_fareyi_yakalanan_alanin_oranina_goturur()
    {
        using var y = new EkranYakala();
        using var g = new Girdi();
        var alan = y.Alan();
        g.Uygula(new GirisOlay(GirisTur.Hareket, 0.5, 0.25, 0), alan);
        var d = XOpenDisplay(null);
        var beklenen = (alan.X + (alan.W - 1) / 2, alan.Y + (alan.H - 1) / 4);
        (int, int) Konum()
        {
            XQueryPointer(d, XDefaultRootWindow(d), out _, out _, out var x, out var yy, out _, out _, out _);
            return (x, yy);
        }
        // XFlush yalnız gönderir; sunucu hareketi bu bağlantının sorgusundan sonra işleyebilir.
        for (var i = 0; i < 50 && Konum() != beklenen; i++) Thread.Sleep(20);
        Assert.Equal(beklenen, Konum());
    }
}
