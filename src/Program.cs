/*
 * Avalonia application class: applies the Fluent theme and, under a classic desktop lifetime,
 * makes AnaPencere the main window.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

public class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime p)
            p.MainWindow = new AnaPencere();
        base.OnFrameworkInitializationCompleted();
    }
}

internal static class Program
{
    public static readonly string Sunucu = Adres("https://galmetro.example");

    /// <summary>DESTIA_SUNUCU ayarı varsa sunucu adresi odur, yoksa verilen adres.</summary>
    public static string Adres(string varsayilan) => Environment.GetEnvironmentVariable("DESTIA_SUNUCU") ?? varsayilan;

    [STAThread]
    public static void Main(string[] args)
    {
        Gunlukle($"başladı sürüm={Surum.Goster} os={Environment.OSVersion} 64bit={Environment.Is64BitProcess} args=[{string.Join(' ', args)}]");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Gunlukle("YAKALANMAYAN: " + (e.ExceptionObject as Exception));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Gunlukle("GÖREV HATASI: " + e.Exception); e.SetObserved(); };
        try
        {
            if (args.Contains("--kaldir"))
            {
                Kurulum.Kaldir();
                return;
            }

            // Otomatik güncelleme: geliştirici aracı olan "yakala-testi" çağrısında atlanır.
            if (args.Length == 0 || args[0] != "yakala-testi")
            {
                try
                {
                    Guncelleme.Temizle();
                    Gunlukle("güncelleme kontrolü");
                    if (Guncelleme.VarsaUygulaAsync().GetAwaiter().GetResult())
                    {
                        Gunlukle("güncellendi, çıkılıyor");
                        return;
                    }
                }
                catch (Exception gx)
                {
                    Gunlukle("güncelleme atlandı: " + gx.Message);
                }
            }

            if (args.Length >= 1 && args[0] == "yakala-testi")
            {
                var az = args.Length > 1 && int.TryParse(args[1], out var v) ? v : 0;
                using var yk = new EkranYakala { AzamiGenislik = az };
                var bilgi = yk.Bilgi();
                var par = yk.DegisenParcalar(60);
                var klasor = Path.Combine(Path.GetTempPath(), "galmetro-yakala");
                Directory.CreateDirectory(klasor);
                var ilk = par.FirstOrDefault(k => k.TamKare);
                if (ilk is not null)
                {
                    File.WriteAllBytes(Path.Combine(klasor, "ekran.jpg"), ilk.Jpeg);
                }
                Console.WriteLine($"ekran={bilgi.Genislik}x{bilgi.Yukseklik} cikti={yk.SonGenislik}x{yk.SonYukseklik} parca={par.Count} ilkKareBayt={ilk?.Jpeg.Length ?? 0} klasor={klasor}");
                return;
            }

            Gunlukle("arayüz başlıyor");
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            Gunlukle("normal çıkış");
        }
        catch (Exception ex)
        {
            Gunlukle("MAIN HATA: " + ex);
            Hata("Destia açılırken bir sorun oldu:\n\n" + ex.Message + "\n\nAyrıntı kaydı burada:\n" + GunlukYolu()
                + "\n\nBu dosyanın fotoğrafını destek ekibine gönderin.");
        }
    }

    private static string GunlukYolu()
    {
        try { return Path.Combine(Sistem.VeriKlasoru("gunluk"), "hata.log"); }
        catch { return Path.Combine(Path.GetTempPath(), "galmetro-hata.log"); }
    }

    private static void Gunlukle(string mesaj)
    {
        try { File.AppendAllText(GunlukYolu(), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {mesaj}\n"); }
        catch { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint pencere, string metin, string baslik, uint tur);

    private static void Hata(string mesaj)
    {
        try { MessageBoxW(0, mesaj, "Destia", 0x10); }
        catch { }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] });
    }
}
