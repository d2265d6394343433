using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>
/// Yöneticiden gelen fare/klavye olaylarını XTest ile bu ekrana uygular. Koordinatlar yakalanan
/// alanın 0..1 oranıdır. Hiçbir tuşta bulunmayan karakterler boş bir tuşa geçici olarak bağlanıp yazılır.
/// </summary>
public sealed class Girdi : IDisposable
{
    private readonly nint _ekran;
    private readonly List<int> _bosTuslar = [];
    private int _siradaki;

    public Girdi()
    {
        _ekran = X11.XOpenDisplay(null);
        if (_ekran == 0) throw new InvalidOperationException("X ekranı açılamadı (DISPLAY).");
        X11.XDisplayKeycodes(_ekran, out var en, out var son);
        var harita = X11.XGetKeyboardMapping(_ekran, (byte)en, son - en + 1, out var kodBasina);
        for (var k = en; k <= son; k++)
        {
            var bos = true;
            for (var i = 0; i < kodBasina; i++)
                if (System.Runtime.InteropServices.Marshal.ReadInt64(harita, ((k - en) * kodBasina + i) * 8) != 0) bos = false;
            if (bos) _bosTuslar.Add(k);
        }
        X11.XFree(harita);
    }

    public void Uygula(GirisOlay o, (int X, int Y, int W, int H) alan)
    {
        switch (o.Tur)
        {
            case GirisTur.Hareket:
                Git(o, alan);
                break;
            case GirisTur.Basma:
            case GirisTur.Cekme:
                Git(o, alan);
                X11.XTestFakeButtonEvent(_ekran, o.Dugme switch { 1 => 3u, 2 => 2u, _ => 1u }, o.Tur == GirisTur.Basma, 0);
                break;
            case GirisTur.KaydirmaT:
                Git(o, alan);
                var dugme = o.Delta > 0 ? 4u : 5u;
                for (var i = 0; i < Math.Max(1, Math.Abs(o.Delta) / 120); i++)
                {
                    X11.XTestFakeButtonEvent(_ekran, dugme, true, 0);
                    X11.XTestFakeButtonEvent(_ekran, dugme, false, 0);
                }
                break;
            case GirisTur.KlavyeBasildi:
            case GirisTur.KlavyeBirakildi:
                var kod = X11.XKeysymToKeycode(_ekran, Tuslar.VkKeysym(o.Vk));
                if (kod != 0) X11.XTestFakeKeyEvent(_ekran, kod, o.Tur == GirisTur.KlavyeBasildi, 0);
                break;
            case GirisTur.Metin:
                foreach (var r in (o.Text ?? "").EnumerateRunes()) Yaz(r.Value);
                break;
        }
        X11.XFlush(_ekran);
    }

    private void Git(GirisOlay o, (int X, int Y, int W, int H) alan) =>
        X11.XTestFakeMotionEvent(_ekran, -1, alan.X + (int)(Math.Clamp(o.X, 0, 1) * (alan.W - 1)), alan.Y + (int)(Math.Clamp(o.Y, 0, 1) * (alan.H - 1)), 0);

    /// <summary>Karakteri boş bir tuşa bağlayıp basar; Latin-1 dışı karakterler Unicode keysym'idir.</summary>
    private void Yaz(int karakter)
    {
        if (karakter == '\n' || karakter == '\r') karakter = 0xFF0D;
        var keysym = (ulong)(karakter < 0x100 || karakter >= 0xFF00 ? karakter : 0x01000000 | karakter);
        if (_bosTuslar.Count == 0) return;
        // Her karakter sıradaki boş tuşa bağlanır; böylece uygulamalar önceki basışı eski eşlemeyle okuyabilir.
        var kod = _bosTuslar[_siradaki++ % _bosTuslar.Count];
        X11.XChangeKeyboardMapping(_ekran, kod, 2, [keysym, keysym], 1);
        X11.XSync(_ekran, false);
        X11.XTestFakeKeyEvent(_ekran, (uint)kod, true, 0);
        X11.XTestFakeKeyEvent(_ekran, (uint)kod, false, 0);
        X11.XSync(_ekran, false);
    }

    public void Dispose()
    {
        foreach (var k in _bosTuslar) X11.XChangeKeyboardMapping(_ekran, k, 2, [0, 0], 1);
        X11.XCloseDisplay(_ekran);
    }
}
