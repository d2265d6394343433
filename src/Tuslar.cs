/*
 * Translates Avalonia key codes into Windows virtual-key numbers and, from those, into X11
 * keysyms, so one key press can be replayed on either kind of remote screen. Vk is the first step
 * and VkKeysym takes its output, with the private constants as the shared vocabulary between them.
 * Both return 0 for keys they do not know, and since 0 matches no range or case, a 0 from Vk also
 * yields 0 from VkKeysym. YaziTusu separately classifies keys that produce printable text.
 */
using Avalonia.Input;

namespace GalmeTro.Ajan;

/// <summary>
/// Avalonia Key -> Windows sanal tuş kodu (uzak ekranda doğru tuş basmak için).
/// Karşılığı olmayan tuş için 0 döner; o tuşa işlem YAPILMAZ.
/// </summary>
public static class Tuslar
{
    /// <summary>Avalonia Key'ini Windows sanal tuş koduna çevirir — bulamazsa 0 (işlem yapma).</summary>
    public static int Vk(Key k)
    {
        // Sırayla ASCII-eşleyen aralıklar:
        if (k >= Key.A && k <= Key.Z) return 65 + (int)(k - Key.A);          // A-Z
        // Each range relies on the Key members being consecutive in the enum; for example Key.C
        // gives 65+2=67 and Key.D7 gives 48+7=55.
        if (k >= Key.D0 && k <= Key.D9) return 48 + (int)(k - Key.D0);       // 0-9
        // NumPad4 gives 96+4=100, a different code from the top-row digit 4 (52).
        if (k >= Key.NumPad0 && k <= Key.NumPad9) return 96 + (int)(k - Key.NumPad0);
        // Only F1 to F12 are covered; F5 gives 112+4=116, while F13 and later fall through to the
        // default 0.
        if (k >= Key.F1 && k <= Key.F12) return 112 + (int)(k - Key.F1);

        // Named keys with no arithmetic pattern map through the private constants below.
        switch (k)
        {
            case Key.Enter: return VkEnter;
            case Key.Escape: return VkEscape;
            case Key.Back: return VkBack;
            case Key.Tab: return VkTab;
            case Key.Space: return VkSpace;
            case Key.Insert: return VkInsert;
            case Key.Delete: return VkDelete;
            case Key.Home: return VkHome;
            case Key.End: return VkEnd;
            case Key.PageUp: return VkPageUp;
            case Key.PageDown: return VkPageDown;
            case Key.Left: return VkLeft;
            case Key.Up: return VkUp;
            case Key.Right: return VkRight;
            case Key.Down: return VkDown;
            // Left and right variants collapse to one code, so the remote side cannot tell which
            // physical key was pressed.
            case Key.LeftShift: case Key.RightShift: return VkShift;
            case Key.LeftCtrl: case Key.RightCtrl: return VkControl;
            case Key.LeftAlt: case Key.RightAlt: return VkMenu;
            // Both Windows keys are sent as the left one.
            case Key.LWin: case Key.RWin: return VkLWin;
            case Key.CapsLock: return VkCapital;
            case Key.OemPlus: return VkOemPlus; // =
            case Key.OemMinus: return VkOemMinus; // -
            case Key.OemComma: return VkOemComma; // ,
            case Key.OemPeriod: return VkOemPeriod; // .
            case Key.OemQuestion: return VkOemQuestion; // /
            case Key.OemTilde: return VkOemTilde; // `
            case Key.OemOpenBrackets: return VkOemOpenBrackets; // [
            case Key.OemCloseBrackets: return VkOemCloseBrackets; // ]
            case Key.OemPipe: return VkOemPipe; // \
            case Key.OemSemicolon: return VkOemSemicolon; // ;
            case Key.OemQuotes: return VkOemQuotes; // '
            case Key.Multiply: return VkMultiply; // NumPad *
            case Key.Add: return VkAdd; // NumPad +
            case Key.Subtract: return VkSubtract; // NumPad -
            case Key.Decimal: return VkDecimal; // NumPad .
            case Key.Divide: return VkDivide; // NumPad /
            // Callers are expected to skip a key when this returns 0.
            default: return 0; // bilinmeyen tuş — basma, sessizce yoksay.
        }
    }

    /// <summary>X11 keysym (Linux uzak ekranı için) — XTest bu değerle basar.</summary>
    public static ulong VkKeysym(int vk)
    {
        // A-Z (VK 65-90) -> a-z (keysym 97-122), küçük harf karşılığı
        if (vk >= 65 && vk <= 90) return (uint)(0x61 + (vk - 65));
        // 0-9 (VK 48-57) == aynı numaralar X11'de aynı keysym
        if (vk >= 48 && vk <= 57) return (uint)vk;
        // NumPad 0-9
        if (vk >= 96 && vk <= 105) return (uint)(0xFFB0 + (vk - 96));
        // Function tuşları F1-F12
        if (vk >= 112 && vk <= 123) return (uint)(0xFFBE + (vk - 112));
        // The unshown range checks above this switch do the arithmetic cases: letter 67 becomes
        // 0x61+2=0x63, the lowercase keysym, whatever the Shift state; F5 (116) becomes
        // 0xFFBE+4=0xFFC2, and NumPad3 (99) becomes 0xFFB3.
        switch (vk)
        {
            case VkEnter: return 0xFF0D;
            case VkEscape: return 0xFF1B;
            case VkBack: return 0xFF08;
            case VkTab: return 0xFF09;
            case VkSpace: return 0x0020;
            case VkLeft: return 0xFF51;
            case VkUp: return 0xFF52;
            case VkRight: return 0xFF53;
            case VkDown: return 0xFF54;
            case VkHome: return 0xFF50;
            case VkEnd: return 0xFF57;
            case VkPageUp: return 0xFF55;
            case VkPageDown: return 0xFF56;
            case VkDelete: return 0xFFFF;
            case VkInsert: return 0xFF63;
            case VkShift: return 0xFFE1;
            case VkControl: return 0xFFE3;
            case VkMenu: return 0xFFE9;
            case VkLWin: return 0xFFEB;
            case VkCapital: return 0xFFE5;
            // NumPad
            case VkDivide: return 0xFFAF;
            // Numpad operator codes 106 to 111 lie between the numpad and function-key ranges, so
            // they reach this switch.
            case VkMultiply: return 0xFFAA;
            case VkSubtract: return 0xFFAD;
            case VkAdd: return 0xFFAB;
            case VkDecimal: return 0xFFAE;
            // Noktalama (X11 keysym, ASCII uyumlu)
            case VkOemPlus: return 0x3D;  // =
            // Each returns the unshifted character of the key, so 0x3D is '=' and never '+'.
            case VkOemMinus: return 0x2D; // -
            case VkOemComma: return 0x2C; // ,
            case VkOemPeriod: return 0x2E; // .
            case VkOemQuestion: return 0x2F;     // /
            case VkOemTilde: return 0x60; // `
            case VkOemOpenBrackets: return 0x5B;  // [
            case VkOemCloseBrackets: return 0x5D; // ]
            case VkOemPipe: return 0x5C;  // \
            case VkOemSemicolon: return 0x3B;  // ;
            case VkOemQuotes: return 0x27; // '
            // Any code outside the ranges and cases, including 0, maps to 0.
            default: return 0;
        }
    }

    /// <summary>Klavyeden girilen düz karakter mi (harf/rakam/noktalama)?</summary>
    public static bool YaziTusu(Key k)
    {
        if (k >= Key.A && k <= Key.Z) return true;
        if (k >= Key.D0 && k <= Key.D9) return true;
        if (k == Key.Space) return true;
        // Both Oem ranges depend on the Key declaration order, so every Key value lying between
        // the bounds counts as text, not just the named ones.
        if (k >= Key.OemSemicolon && k <= Key.OemTilde) return true;
        if (k >= Key.OemOpenBrackets && k <= Key.OemQuotes) return true;
        // Numpad digits, numpad operators, Enter, Tab and function keys all return false here,
        // even though Vk maps them.
        return false;
    }

    // Windows sanal tuş kodları (Vk + tuş adı).
    private const int VkEnter = 13;
    /// <summary>
    /// Every constant stays outside the ranges VkKeysym tests first (48-57, 65-90, 96-105,
    /// 112-123); a value inside one would be caught by the range arithmetic before its switch case.
    /// </summary>
    private const int VkEscape = 27;
    private const int VkBack = 8;
    private const int VkTab = 9;
    private const int VkSpace = 32;
    private const int VkDelete = 46;
    private const int VkHome = 36;
    private const int VkEnd = 35;
    private const int VkPageUp = 33;
    private const int VkPageDown = 34;
    private const int VkInsert = 45; // Insert
    private const int VkLeft = 37;
    private const int VkUp = 38;
    private const int VkRight = 39;
    private const int VkDown = 40;
    private const int VkShift = 16;
    private const int VkControl = 17;
    private const int VkMenu = 18;
    private const int VkLWin = 91; // Windows tuşu
    private const int VkCapital = 20;
    private const int VkMultiply = 106;
    private const int VkAdd = 107;
    private const int VkSubtract = 109;
    private const int VkDecimal = 110;
    private const int VkDivide = 111;
    private const int VkOemPlus = 187; // Plus key
    private const int VkOemMinus = 189; // Minus
    private const int VkOemComma = 188; // Comma
    private const int VkOemPeriod = 190; // Period
    private const int VkOemQuestion = 191; // Forward slash
    private const int VkOemTilde = 192; // Tilde (~)
    private const int VkOemOpenBrackets = 219; // [
    private const int VkOemCloseBrackets = 221; // ]
    private const int VkOemPipe = 220; // |
    private const int VkOemSemicolon = 186; // semicolon
    private const int VkOemQuotes = 222; // ' (tırnak)
}
