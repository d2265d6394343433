using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GalmeTro.Ajan;

/// <summary>Tek exe'nin kullanıcı alanına kurulumu ve kaldırılması.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Kurulum
{
    public static string HedefKlasor => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Destia");
    public static string HedefExe => Path.Combine(HedefKlasor, "Destia.exe");

    public static bool KuruluMu()
    {
        try { return string.Equals(Environment.ProcessPath, HedefExe, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>Aynı exe'yi yönetici olarak yeniden başlatır.</summary>
    public static bool YoneticiyeYukselt()
    {
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch { return false; }
    }

    /// <summary>Kullanıcı alanına kurar: kendi kendini kopyalar, otomatik açılışı
    /// yazar, Uygulamalar ve Programlar'a kaydolur, masaüstüne ve Başlat menüsüne
    /// kısayol koyar, kurulan kopyayı başlatır.</summary>
    public static void Kur()
    {
        var kaynak = Environment.ProcessPath
            ?? throw new InvalidOperationException("Program yolu bulunamadı.");
        Directory.CreateDirectory(HedefKlasor);
        if (!string.Equals(kaynak, HedefExe, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(kaynak, HedefExe, overwrite: true);
        }

        using (var r = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) r?.SetValue("Destia", $"\"{HedefExe}\"");

        var kaldirmaAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalmeTro";
        using (var k = Registry.CurrentUser.CreateSubKey(kaldirmaAnahtari))
        {
            var ver = typeof(Kurulum).Assembly.GetName().Version?.ToString() ?? "1.0";
            k?.SetValue("DisplayName", "Destia");
            k?.SetValue("DisplayVersion", ver);
            k?.SetValue("Publisher", "Örnek Yazılım");
            k?.SetValue("DisplayIcon", HedefExe);
            k?.SetValue("InstallLocation", HedefKlasor);
            k?.SetValue("UninstallString", $"\"{HedefExe}\" --kaldir");
            k?.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k?.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        Kisayol(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Destia.lnk"));
        // Windows tuşu araması (Uygulamalar) sadece ClickOnce/MSIX/UWP'yi gösteriri; normal exe'ler Başlat Menüsü çalıştırılabilirler listesinden gelir.
        var baslat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Destia");
        try
        {
            Directory.CreateDirectory(baslat);
            Kisayol(Path.Combine(baslat, "Destia.lnk"));
        }
        catch { }

        Process.Start(new ProcessStartInfo(HedefExe) { UseShellExecute = true });
    }

    public static void Kaldir()
    {
        try { using (var r = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) r?.DeleteValue("Destia", false); }
        catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalmeTro", false); }
        catch { }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Destia.lnk")); }
        catch { }
        try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Destia"), true); }
        catch { }

        // Çalışan süreç kendi exe'sini silemez; klasör kısa bir beklemeden sonra silinir.
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{HedefKlasor}\"")
            { CreateNoWindow = true, UseShellExecute = false });
        }
        catch { }
    }

    private static void Kisayol(string dosya)
    {
        try
        {
            var k = (IShellLinkW)new ShellLink();
            k.SetPath(HedefExe);
            k.SetWorkingDirectory(HedefKlasor);
            k.SetDescription("Destia uzak destek");
            ((IPersistFile)k).Save(dosya, false);
        }
        catch { }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cch, nint pfd, uint fFlags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(nint hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid pClassID);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string? pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
    }
}
