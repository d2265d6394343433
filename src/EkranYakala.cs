using System.Runtime.InteropServices;
using GalmeTro.Shared;
using SkiaSharp;

namespace GalmeTro.Ajan;

/// <summary>
/// Ekranı (ya da seçilen monitörü) X11 üzerinden yakalar, AzamiGenislik'e küçültür ve önceki
/// kareyle karşılaştırıp yalnız değişen parçaları JPEG olarak verir. İlk kare ve boyut değişimi tam karedir.
/// </summary>
public sealed class EkranYakala : IDisposable
{
    private const int Parca = 128;
    private readonly nint _ekran;
    private byte[]? _onceki;

    /// <summary>Çıktı genişliği sınırı; 0 = sınır yok.</summary>
    public int AzamiGenislik { get; set; }
    /// <summary>0 = tüm ekran, 1..n = o monitör.</summary>
    public int Monitor { get; set; }
    public int SonGenislik { get; private set; }
    public int SonYukseklik { get; private set; }

    public EkranYakala()
    {
        _ekran = X11.XOpenDisplay(null);
        if (_ekran == 0) throw new InvalidOperationException("X ekranı açılamadı (DISPLAY).");
    }

    public EkranBilgi Bilgi()
    {
        var e = X11.XDefaultScreen(_ekran);
        return new EkranBilgi(X11.XDisplayWidth(_ekran, e), X11.XDisplayHeight(_ekran, e), Math.Max(1, X11.Monitorler(_ekran).Count));
    }

    /// <summary>Yakalanan alan ekran koordinatlarında: Monitor seçimine göre monitör ya da tüm ekran.</summary>
    public (int X, int Y, int W, int H) Alan()
    {
        var m = X11.Monitorler(_ekran);
        if (Monitor >= 1 && Monitor <= m.Count) return m[Monitor - 1];
        var b = Bilgi();
        return (0, 0, b.Genislik, b.Yukseklik);
    }

    public List<Kare> DegisenParcalar(int kalite)
    {
        var (ax, ay, aw, ah) = Alan();
        var resim = X11.XGetImage(_ekran, X11.XDefaultRootWindow(_ekran), ax, ay, (uint)aw, (uint)ah, ulong.MaxValue, 2);
        if (resim == 0) return [];
        using var ham = new SKBitmap(aw, ah, SKColorType.Bgra8888, SKAlphaType.Opaque);
        try
        {
            // XImage: data 16, bytes_per_line 44 (32 bit, BGRX).
            var veri = Marshal.ReadIntPtr(resim, 16);
            var satir = Marshal.ReadInt32(resim, 44);
            var hedef = ham.GetPixels();
            var tampon = new byte[aw * 4];
            for (var y = 0; y < ah; y++)
            {
                Marshal.Copy(veri + y * satir, tampon, 0, tampon.Length);
                for (var i = 3; i < tampon.Length; i += 4) tampon[i] = 255;
                Marshal.Copy(tampon, 0, hedef + y * ham.RowBytes, tampon.Length);
            }
        }
        finally { X11.XDestroyImage(resim); }

        var w = aw; var h = ah;
        if (AzamiGenislik > 0 && aw > AzamiGenislik) { w = AzamiGenislik; h = Math.Max(1, (int)((long)ah * w / aw)); }
        using var cikti = w == aw ? ham.Copy() : ham.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque), SKFilterQuality.Medium);
        var pikseller = cikti.Bytes;
        var tam = _onceki is null || w != SonGenislik || h != SonYukseklik;
        SonGenislik = w; SonYukseklik = h;
        var onceki = _onceki;
        _onceki = pikseller;
        if (tam) return [Kodla(cikti, 0, 0, w, h, kalite, true)];

        var liste = new List<Kare>();
        var satirBayt = w * 4;
        for (var py = 0; py < h; py += Parca)
        {
            var ph = Math.Min(Parca, h - py);
            var bas = -1;
            for (var px = 0; px <= w; px += Parca)
            {
                var degisti = px < w && Farkli(onceki!, pikseller, satirBayt, px, py, Math.Min(Parca, w - px), ph);
                if (degisti && bas < 0) bas = px;
                if (!degisti && bas >= 0)
                {
                    liste.Add(Kodla(cikti, bas, py, Math.Min(px, w) - bas, ph, kalite, false));
                    bas = -1;
                }
            }
        }
        return liste;
    }

    private static bool Farkli(byte[] a, byte[] b, int satirBayt, int x, int y, int pw, int ph)
    {
        for (var s = y; s < y + ph; s++)
            if (!a.AsSpan(s * satirBayt + x * 4, pw * 4).SequenceEqual(b.AsSpan(s * satirBayt + x * 4, pw * 4))) return true;
        return false;
    }

    private static Kare Kodla(SKBitmap kaynak, int x, int y, int w, int h, int kalite, bool tam)
    {
        using var parca = new SKBitmap();
        kaynak.ExtractSubset(parca, new SKRectI(x, y, x + w, y + h));
        using var resim = SKImage.FromBitmap(parca);
        using var jpeg = resim.Encode(SKEncodedImageFormat.Jpeg, kalite);
        return new Kare(x, y, w, h, jpeg.ToArray(), tam);
    }

    public void Dispose() => X11.XCloseDisplay(_ekran);
}
