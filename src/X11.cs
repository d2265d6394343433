using System.Runtime.InteropServices;

namespace GalmeTro.Ajan;

/// <summary>Ekran yakalama ve giriş uygulama için kullanılan Xlib, XTest ve XRandR çağrıları.</summary>
internal static class X11
{
    private const string X = "libX11.so.6";

    [DllImport(X)] public static extern nint XOpenDisplay(string? ad);
    [DllImport(X)] public static extern int XCloseDisplay(nint d);
    [DllImport(X)] public static extern nint XDefaultRootWindow(nint d);
    [DllImport(X)] public static extern int XDefaultScreen(nint d);
    [DllImport(X)] public static extern int XDisplayWidth(nint d, int ekran);
    [DllImport(X)] public static extern int XDisplayHeight(nint d, int ekran);
    [DllImport(X)] public static extern nint XGetImage(nint d, nint pencere, int x, int y, uint w, uint h, ulong planlar, int bicim);
    [DllImport(X)] public static extern int XDestroyImage(nint resim);
    [DllImport(X)] public static extern int XFlush(nint d);
    [DllImport(X)] public static extern int XSync(nint d, bool at);
    [DllImport(X)] public static extern byte XKeysymToKeycode(nint d, ulong keysym);
    [DllImport(X)] public static extern int XDisplayKeycodes(nint d, out int en, out int son);
    [DllImport(X)] public static extern nint XGetKeyboardMapping(nint d, byte ilk, int sayi, out int kodBasina);
    [DllImport(X)] public static extern int XChangeKeyboardMapping(nint d, int ilk, int kodBasina, ulong[] keysymler, int sayi);
    [DllImport(X)] public static extern int XFree(nint p);

    [DllImport("libXtst.so.6")] public static extern int XTestFakeMotionEvent(nint d, int ekran, int x, int y, ulong gecikme);
    [DllImport("libXtst.so.6")] public static extern int XTestFakeButtonEvent(nint d, uint dugme, bool bas, ulong gecikme);
    [DllImport("libXtst.so.6")] public static extern int XTestFakeKeyEvent(nint d, uint kod, bool bas, ulong gecikme);

    [DllImport("libXrandr.so.2")] public static extern nint XRRGetMonitors(nint d, nint pencere, bool etkin, out int sayi);
    [DllImport("libXrandr.so.2")] public static extern void XRRFreeMonitors(nint m);

    /// <summary>XRandR monitörleri (x, y, genişlik, yükseklik); bilgi yoksa boş.</summary>
    public static List<(int X, int Y, int W, int H)> Monitorler(nint d)
    {
        var liste = new List<(int, int, int, int)>();
        try
        {
            var m = XRRGetMonitors(d, XDefaultRootWindow(d), true, out var n);
            for (var i = 0; i < n; i++)
            {
                var p = m + i * 56; // XRRMonitorInfo: x 20, y 24, width 28, height 32
                liste.Add((Marshal.ReadInt32(p, 20), Marshal.ReadInt32(p, 24), Marshal.ReadInt32(p, 28), Marshal.ReadInt32(p, 32)));
            }
            if (m != 0) XRRFreeMonitors(m);
        }
        catch { /* XRandR yok */ }
        return liste;
    }
}
