using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>
/// Operatörden gelen dosyayı geçici dosyaya parça parça alır, tam gelince ~/Downloads
/// klasörüne taşır ve yolunu bildirir.
/// </summary>
public sealed class DosyaAlici
{
    private const long AzamiDosya = 5L << 30;

    private sealed class Durum { public FileStream Akis = null!; public long Boyut; public long Alinan; public string Ad = ""; }

    private readonly ConcurrentDictionary<string, Durum> _gelen = new();

    /// <summary>İnme tamamlandı: sabit temiz adla yol.</summary>
    public event Action<string>? DosyaAlindi;
    public event Action<string, long, long>? Ilerleme; // ad, alınan, toplam
    public event Action<string, long>? Baslama;        // ad, boyut

    public void Basla(DosyaBasla b)
    {
        if (b.Boyut < 0 || b.Boyut > AzamiDosya) return;
        try
        {
            var geciciAd = "galmetro-" + b.DosyaId + ".tmp";
            if (geciciAd.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
            var p = Path.Combine(Path.GetTempPath(), geciciAd);
            _gelen[b.DosyaId] = new Durum { Akis = File.Create(p), Ad = TemizAd(b.Ad), Boyut = b.Boyut };
            Baslama?.Invoke(TemizAd(b.Ad), b.Boyut);
        }
        catch { /* başlatılamadı */ }
    }

    public void Parca(DosyaParca p)
    {
        if (!_gelen.TryGetValue(p.DosyaId, out var d)) return;
        // Bildirilen boyuta 1 MB pay.
        var sinir = Math.Min(AzamiDosya, (d.Boyut > 0 ? d.Boyut : AzamiDosya) + (1 << 20));
        if (d.Alinan + p.Veri.Length > sinir)
        {
            if (_gelen.TryRemove(p.DosyaId, out var kalan))
            {
                var yol = kalan.Akis.Name;
                try { kalan.Akis.Dispose(); File.Delete(yol); } catch { }
            }
            return;
        }
        try { d.Akis.Write(p.Veri, 0, p.Veri.Length); d.Alinan += p.Veri.Length; Ilerleme?.Invoke(d.Ad, d.Alinan, d.Boyut); }
        catch { /* yok say */ }
    }

    public void Bitti(DosyaBitti b)
    {
        if (!_gelen.TryRemove(b.DosyaId, out var d)) return;
        var tmp = d.Akis.Name;
        try { d.Akis.Dispose(); } catch { }
        if (!b.Basarili) { try { File.Delete(tmp); } catch { } return; }
        try
        {
            var hedef = BosYol(Path.Combine(Indirilenler(), d.Ad));
            File.Move(tmp, hedef, overwrite: false);
            DosyaAlindi?.Invoke(hedef);
        }
        catch { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Bir dosyayı akışla parça parça gönderir.</summary>
    public static async Task Gonder(HubConnection hub, string oturum, string dosyaYolu,
        Action<long, long>? ilerleme = null)
    {
        string? dosyaId = null;
        try
        {
            var ad = Path.GetFileName(dosyaYolu);
            var boyut = new FileInfo(dosyaYolu).Length;
            dosyaId = Guid.NewGuid().ToString("N");
            await hub.SendAsync("DosyaBasla", oturum, dosyaId, ad, boyut);
            await using var akis = File.OpenRead(dosyaYolu);
            var tampon = new byte[262144];
            long gonderilen = 0; int oku;
            while ((oku = await akis.ReadAsync(tampon)) > 0)
            {
                await hub.SendAsync("DosyaParca", oturum, dosyaId, oku == tampon.Length ? tampon : tampon[..oku]);
                gonderilen += oku;
                ilerleme?.Invoke(gonderilen, boyut);
            }
            await hub.SendAsync("DosyaBitti", oturum, dosyaId, true);
        }
        catch
        {
            try { await hub.SendAsync("DosyaBitti", oturum, dosyaId, false); } catch { }
        }
    }

    private static string TemizAd(string a)
    {
        a = Path.GetFileName(a ?? ""); // ham ad ASLA yola girmez
        foreach (var k in Path.GetInvalidFileNameChars()) a = a.Replace(k, '_');
        return string.IsNullOrWhiteSpace(a) ? "dosya" : a;
    }

    private static string Indirilenler()
    {
        var k = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try { Directory.CreateDirectory(k); return k; } catch { return Path.GetTempPath(); }
    }

    private static string BosYol(string yol)
    {
        if (!File.Exists(yol)) return yol;
        var klasor = Path.GetDirectoryName(yol)!;
        var ad = Path.GetFileNameWithoutExtension(yol);
        var uzanti = Path.GetExtension(yol);
        for (int i = 2; i < 1000; i++)
        {
            var aday = Path.Combine(klasor, $"{ad} ({i}){uzanti}");
            if (!File.Exists(aday)) return aday;
        }
        return yol;
    }
}
