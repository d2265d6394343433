using System.Diagnostics;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>
/// Tek dosya olarak çalışan programı günceller: sunucudaki sürüm daha yeniyse yeni dosyayı indirir,
/// çalışan dosyanın yerine koyar ve aynı argümanlarla başlatır. Eski dosya bir sonraki açılışta silinir.
/// </summary>
public static class Guncelleme
{
    private static string? Exe => Environment.ProcessPath;

    public static void Temizle()
    {
        if (Exe is { } exe) { try { File.Delete(exe + ".eski"); File.Delete(exe + ".yeni"); } catch { } }
    }

    public static async Task<bool> VarsaUygulaAsync()
    {
        // Yalnız tek dosya kurulumu güncellenir (geliştirme derlemesinde derleme konumu doludur).
        if (Exe is not { } exe || !string.IsNullOrEmpty(typeof(Guncelleme).Assembly.Location)) return false;
        using var http = new HttpClient { BaseAddress = new Uri(Program.Sunucu.TrimEnd('/') + "/guncelleme/"), Timeout = TimeSpan.FromSeconds(30) };
        var son = (await http.GetStringAsync("surum.txt")).Trim();
        if (!Version.TryParse(son, out var v) || v <= Version.Parse(Surum.Goster)) return false;
        var yeni = exe + ".yeni";
        await using (var dosya = File.Create(yeni))
        await using (var akis = await http.GetStreamAsync(Path.GetFileName(exe)))
            await akis.CopyToAsync(dosya);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(yeni, File.GetUnixFileMode(exe));
        File.Move(exe, exe + ".eski", true);
        File.Move(yeni, exe);
        var bilgi = new ProcessStartInfo(exe);
        foreach (var a in Environment.GetCommandLineArgs().Skip(1)) bilgi.ArgumentList.Add(a);
        Process.Start(bilgi);
        return true;
    }
}
