using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GalmeTro.Shared;
using SkiaSharp;

namespace GalmeTro.Ajan;

/// <summary>
/// Uzak ekranı gösterir VE operatörün fare/klavyesini yakalar. Yakalama koordinatları
/// görüntünün üzerindeki KONUMA göre oransal ölçülür (0..1); ajan bunu kendi çözünürlüğüyle çarpar.
/// </summary>
public sealed class EkranGorunum : Control
{
    public event Action<GirisOlay>? Giris;
    private WriteableBitmap? _tampon;
    private int _w, _h;
    private Rect _cizimAlani;

    public void Baslat(EkranBilgi b)
    {
        _w = Math.Max(1, b.Genislik); _h = Math.Max(1, b.Yukseklik);
        _tampon = new WriteableBitmap(new PixelSize(_w, _h), new Avalonia.Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        InvalidateVisual();
    }

    /// <summary>Bir ekran parçasını tamponun doğru konumuna pikselleriyle kopyalar.</summary>
    public void ParcaUygula(Kare k)
    {
        if (_tampon is null) return;
        try
        {
            using var çöz = SKBitmap.Decode(k.Jpeg);
            if (çöz is null) return;
            using var bgra = çöz.ColorType == SKColorType.Bgra8888 ? çöz
                : çöz.Copy(SKColorType.Bgra8888);
            var kaynak = bgra.GetPixels(out _);
            var kaynakSatir = bgra.RowBytes;
            using var tampon = _tampon.Lock();
            var sütunBayt = Math.Min(Math.Min(k.Genislik, bgra.Width), _w - k.X) * 4;
            if (k.X < 0 || sütunBayt <= 0) return;
            for (int s = 0; s < k.Yukseklik && s < bgra.Height; s++)
            {
                int hedefY = k.Y + s; if (hedefY < 0 || hedefY >= _h) continue;
                unsafe
                {
                    var src = (byte*)(kaynak + s * kaynakSatir);
                    var dst = (byte*)(tampon.Address + hedefY * tampon.RowBytes + k.X * 4);
                    Buffer.MemoryCopy(src, dst, sütunBayt, sütunBayt);
                }
            }
            InvalidateVisual();
        }
        catch { /* bozuk kare — atla */ }
    }

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        if (_tampon is null) return;
        var oran = Math.Min(Bounds.Width / _w, Bounds.Height / _h);
        var gen = _w * oran; var yuk = _h * oran;
        _cizimAlani = new Rect((Bounds.Width - gen) / 2, (Bounds.Height - yuk) / 2, gen, yuk);
        ctx.DrawImage(_tampon, new Rect(0, 0, _w, _h), _cizimAlani);
    }

    private (double x, double y)? Oransal(Avalonia.Point p)
    {
        if (_cizimAlani.Width <= 0 || !_cizimAlani.Contains(p)) return null;
        return ((p.X - _cizimAlani.X) / _cizimAlani.Width, (p.Y - _cizimAlani.Y) / _cizimAlani.Height);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (Oransal(e.GetPosition(this)) is { } o) Giris?.Invoke(new GirisOlay(GirisTur.Hareket, o.x, o.y, 0));
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        Focus();
        if (Oransal(e.GetPosition(this)) is not { } o) return;
        var p = e.GetCurrentPoint(this).Properties;
        int d = p.IsRightButtonPressed ? 1 : p.IsMiddleButtonPressed ? 2 : 0;
        Giris?.Invoke(new GirisOlay(GirisTur.Basma, o.x, o.y, d));
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (Oransal(e.GetPosition(this)) is not { } o) return;
        int d = e.InitialPressMouseButton switch { MouseButton.Right => 1, MouseButton.Middle => 2, _ => 0 };
        Giris?.Invoke(new GirisOlay(GirisTur.Cekme, o.x, o.y, d));
    }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        if (Oransal(e.GetPosition(this)) is { } o)
            Giris?.Invoke(new GirisOlay(GirisTur.KaydirmaT, o.x, o.y, 0, (int)(e.Delta.Y * 120)));
    }
}
