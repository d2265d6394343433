using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>Teknisyenin bağlanma isteği için kullanıcıdan izin isteyen pencere.
/// Kabul edilmezse 60 sn sonra kendiliğinden reddedilir; pencere diğer
/// pencerelerin önünde durur.</summary>
public class OnayPenceresi : Window
{
    private readonly Button _kabul;
    private readonly DispatcherTimer _sayac;
    private int _kalan = 60;

    public OnayPenceresi(OnayIstek istek)
    {
        Title = "Destia — bağlantı isteği";
        Width = 420;
        Height = 260;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        var ink = new SolidColorBrush(Color.FromRgb(27, 60, 68));

        var govde = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 10 };
        govde.Children.Add(new TextBlock
        {
            Text = "Bilgisayarınıza bağlanmak isteniyor",
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = ink,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        var kim = string.IsNullOrWhiteSpace(istek.TeknisyenAd) ? "Destek teknisyeni" : istek.TeknisyenAd;
        var sahip = string.IsNullOrWhiteSpace(istek.Sahip) ? "" : $" ({istek.Sahip})";
        govde.Children.Add(new TextBlock
        {
            Text = $"{kim}{sahip} ekranınızı görmek ve yardım etmek için izin istiyor.",
            FontSize = 14,
            Foreground = ink,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        govde.Children.Add(new TextBlock
        {
            Text = "İzin verirseniz teknisyen ekranınızı görebilir ve fare/klavyeyi kullanabilir. Bağlantıyı istediğiniz an programı kapatarak sonlandırabilirsiniz.",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(93, 122, 130)),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        var dugmeler = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        var red = new Button { Content = "Reddet", Padding = new Avalonia.Thickness(18, 10), FontSize = 14 };
        _kabul = new Button
        {
            Content = $"Kabul et ({_kalan})",
            Padding = new Avalonia.Thickness(18, 10),
            FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Background = new SolidColorBrush(Color.FromRgb(255, 66, 0)),
            Foreground = Brushes.White
        };
        red.Click += (_, _) => Kapat(false);
        _kabul.Click += (_, _) => Kapat(true);
        dugmeler.Children.Add(red);
        dugmeler.Children.Add(_kabul);
        govde.Children.Add(dugmeler);
        Content = govde;

        _sayac = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sayac.Tick += (_, _) =>
        {
            _kalan--;
            if (_kalan <= 0)
            {
                Kapat(false);
            }
            else
            {
                _kabul.Content = $"Kabul et ({_kalan})";
            }
        };
        _sayac.Start();
    }

    private void Kapat(bool sonuc)
    {
        _sayac.Stop();
        Close(sonuc);
    }
}
