namespace GalmeTro.Shared;

// Ajan, yönetici ve aktarma sunucusunun /uzakhub üzerinden değiştiği mesajlar (MessagePack).

public record EkranBilgi(int Genislik, int Yukseklik, int MonitorSayisi);

public record Kare(int X, int Y, int Genislik, int Yukseklik, byte[] Jpeg, bool TamKare);

public record AkisAyar(int Fps, int Kalite, int AzamiGenislik, int Monitor);

public enum GirisTur { Hareket, Basma, Cekme, KaydirmaT, KlavyeBasildi, KlavyeBirakildi, Metin }

/// <summary>X ve Y gösterilen resmin 0..1 oranıdır; Dugme 0 sol, 1 sağ, 2 orta; Delta tekerlek (120 bir çentik).</summary>
public record GirisOlay(GirisTur Tur, double X, double Y, int Dugme, int Delta = 0, int Vk = 0, string? Text = null);

public record AjanKayit(string? Id, string? Sifre, EkranBilgi? Ekran = null);

public record TeknisyenGiris(string KullaniciAdi, string Sifre, string TeknisyenHash, string Surum);

public record GirisSonuc(bool Basarili);

public record BaglanIstek(string Id, string Sifre);

public record BaglanSonuc(string Oturum);

public record OnayIstek(string TeknisyenAd, string Sahip);

public record OturumBasladi(string Oturum, EkranBilgi Ekran);

public record OturumBitti(string Oturum, string Sebep);

public record EkranGuncellendi(string Oturum, EkranBilgi Ekran);

public record Sohbet(string Oturum, string Metin);

public record Pano(string Oturum, string Metin);

public record DosyaBasla(string Oturum, string DosyaId, string Ad, long Boyut);

public record DosyaParca(string Oturum, string DosyaId, byte[] Veri);

public record DosyaBitti(string Oturum, string DosyaId, bool Basarili);
