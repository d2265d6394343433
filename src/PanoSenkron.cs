using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace GalmeTro.Ajan;

/// <summary>Panodaki metni düzenli aralıklarla yoklar ve değişince gönderir; gelen metni
/// panoya yazar. Son metin hatırlanarak karşılıklı tekrar önlenir.</summary>
public sealed class PanoSenkron
{
    private readonly TopLevel _ust;
    private readonly Func<string, Task> _gonder;
    private readonly DispatcherTimer _zaman;
    private string? _son;

    public PanoSenkron(TopLevel ust, Func<string, Task> gonder)
    {
        _ust = ust;
        _gonder = gonder;
        _zaman = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _zaman.Tick += async (_, _) => await Tara();
    }

    public void Basla() => _zaman.Start();

    public void Dur() => _zaman.Stop();

    public async Task Uygula(string metin)
    {
        _son = metin;
        try
        {
            if (_ust.Clipboard is { } p)
            {
                await p.SetTextAsync(metin);
            }
        }
        catch { }
    }

    private async Task Tara()
    {
        try
        {
            if (_ust.Clipboard is not { } p)
            {
                return;
            }
            var metin = await p.GetTextAsync();
            if (!string.IsNullOrEmpty(metin) && metin.Length <= 200_000 && metin != _son)
            {
                _son = metin;
                await _gonder(metin);
            }
        }
        catch { }
    }
}
