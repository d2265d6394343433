using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace GalmeTro.Shared;

public static class Kimlik
{
    /// <summary>Bilgisayar numarasının hane sayısı.</summary>
    public const int Uzunluk = 9;
}

public static class Bicim
{
    /// <summary>Numarayı üçlü gruplar hâlinde yazar ("123 456 789"); numara yoksa "—".</summary>
    public static string Id(string? id)
    {
        if (string.IsNullOrEmpty(id)) return "—";
        var sb = new StringBuilder();
        for (var i = 0; i < id.Length; i++)
        {
            if (i > 0 && i % 3 == 0) sb.Append(' ');
            sb.Append(id[i]);
        }
        return sb.ToString();
    }
}

public static class Surum
{
    public static string Goster => (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}

public static class Sistem
{
    /// <summary>Kullanıcının veri klasörü altında verilen klasör; yoksa açılır.</summary>
    public static string VeriKlasoru(string alt)
    {
        var k = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "GalmeTro", alt);
        Directory.CreateDirectory(k);
        return k;
    }

    /// <summary>Dosyayı yalnız bu kullanıcının okuyabileceği biçimde yazar (Windows'ta gizli).</summary>
    public static void GizliYaz(string yol, string metin)
    {
        if (File.Exists(yol)) File.SetAttributes(yol, FileAttributes.Normal);
        File.WriteAllText(yol, metin);
        if (OperatingSystem.IsWindows()) File.SetAttributes(yol, FileAttributes.Hidden);
        else File.SetUnixFileMode(yol, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public static bool YoneticiMi() => Environment.IsPrivilegedProcess;

    /// <summary>Bu bilgisayarı tanıtan kısa özet (makine, kullanıcı, işletim sistemi).</summary>
    public static string ParmakIzi() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}|{Environment.ProcessorCount}")))[..16];
}
