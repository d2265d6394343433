using System.Text.Json;
using GalmeTro.Shared;

namespace GalmeTro.Ajan;

/// <summary>
/// Kalıcı ayarlar (numara/şifre, lisans anahtarı, son ad). Dosya gizli yazılır.
/// </summary>
public static class Ayar
{
    private static string Yol => Path.Combine(Sistem.VeriKlasoru("ajan"), "numara.json");

    private record Kayit(string? Id = null, string? Sifre = null, string? Lisans = null, string? Ad = null,
        string[]? Gecmis = null);

    private static readonly Kayit Bos = new();

    private static Kayit Oku()
    {
        try { return File.Exists(Yol) ? JsonSerializer.Deserialize<Kayit>(File.ReadAllText(Yol)) ?? Bos : Bos; }
        catch { return Bos; }
    }

    private static void Yaz(Kayit a)
    {
        try { Sistem.GizliYaz(Yol, JsonSerializer.Serialize(a)); } catch { /* yoksay */ }
    }

    public static (string? Id, string? Sifre) Yukle()
    {
        var a = Oku(); return (a.Id, a.Sifre);
    }

    public static void Kaydet(string id, string sifre)
    {
        var a = Oku(); a = a with { Id = id, Sifre = sifre }; Yaz(a);
    }

    public static (string Lisans, string Ad) LisansAd()
    {
        var a = Oku(); return (a.Lisans ?? "", a.Ad ?? "");
    }

    public static void LisansKaydet(string lisans, string ad)
    {
        var a = Oku(); a = a with { Lisans = lisans, Ad = ad }; Yaz(a);
    }

    public static string[] Gecmis() => Oku().Gecmis ?? [];

    /// <summary>Oturum açılan numarayı geçmişin başına yazar; aynı numara bir kez durur.</summary>
    public static void GecmiseEkle(string id)
    {
        var a = Oku(); a = a with { Gecmis = [id, .. (a.Gecmis ?? []).Where(n => n != id)] }; Yaz(a);
    }
}
