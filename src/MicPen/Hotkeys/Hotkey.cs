/*
 * Parses and formats keyboard shortcuts as a WPF modifier set plus one key, and converts them to
 * Win32 modifier flags and virtual-key codes. TryParse splits the text on '+', folds modifier
 * names into flags, and resolves the single remaining token through the friendly-name table and
 * then KeyConverter. It then checks the result with IsValid, or with IsKeyPress when plain keys
 * are allowed. Sequences are lists of such hotkeys separated by ',' or '→', and they are written
 * back out with ", ".
 */
using System.Windows.Input;

namespace MicPen.Hotkeys;

/// <summary>ホットキー設定。Ctrl+Shift+M や F5 のみ、といった組み合わせを指定できます。</summary>
public readonly record struct Hotkey(ModifierKeys Modifiers, Key Key)
{
    /// <summary>テキストからホットキーを解析します。例: "Ctrl+Shift+M", "CapsLock", "Alt+A"</summary>
    public static bool TryParse(string? text, out Hotkey hotkey, bool allowPlainKey = false)
    {
        hotkey = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var modifiers = ModifierKeys.None;
        Key? key = null;

        // Empty and padded tokens are dropped, so "Ctrl + Shift + M" gives "Ctrl", "Shift" and
        // "M", which become Control|Shift and Key.M. "Ctrl++M" parses the same way, so the '+' key
        // itself cannot be named.
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var raw in parts)
        {
            switch (raw.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= ModifierKeys.Control; continue;
                case "alt": modifiers |= ModifierKeys.Alt; continue;
                case "shift": modifiers |= ModifierKeys.Shift; continue;
                case "win" or "windows": modifiers |= ModifierKeys.Windows; continue;
            }
            // A second non-modifier token rejects the whole text, so "A+B" returns false.
            if (key is not null) return false; // キーは 1 つだけ
            // KeyConverter throws on names it does not know, and the catch turns that into a plain
            // false.
            try
            {
                // The friendly table is checked first, so "Esc" and "Backspace" resolve to their
                // table entries before the converter is consulted.
                key = FriendlyNames.Where(n => string.Equals(n.Name, raw, StringComparison.OrdinalIgnoreCase))
                                   .Select(n => (Key?)n.Key).FirstOrDefault()
                      ?? KeyNames.ConvertFromInvariantString(raw) as Key?;
            }
            catch (Exception) { return false; }
            if (key is null) return false;
        }
        if (key is null) return false;
        hotkey = new Hotkey(modifiers, key.Value);
        // With allowPlainKey, "A" passes. Otherwise "Shift+A" fails, while "Ctrl+A" and "F5" pass.
        return allowPlainKey ? hotkey.IsKeyPress : hotkey.IsValid;
    }

    /// <summary>修飾キー以外のキーが指定されているかどうか。</summary>
    public bool IsKeyPress => Key != Key.None && !IsModifierKey(Key);

    /// <summary>「,」または「→」で区切った押下順列をホットキー列として解析します。</summary>
    public static bool TryParseSequence(string? text, out List<Hotkey> keys)
    {
        // On failure, the list still holds the hotkeys parsed before the bad element.
        keys = [];
        if (string.IsNullOrWhiteSpace(text)) return false;
        // "Ctrl+K, Enter" and "Ctrl+K→Enter" both give two hotkeys, and each element may be a
        // plain key.
        foreach (var part in text.Split([',', '→'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!TryParse(part, out var key, allowPlainKey: true)) return false;
            keys.Add(key);
        }
        // Text made only of separators, such as ", ,", leaves no parts, so the method returns
        // false.
        return keys.Count > 0;
    }

    public static string SequenceToText(IEnumerable<Hotkey> keys) => string.Join(", ", keys);

    /// <summary>
    /// Shift alone is not enough; Ctrl, Alt or Win is required unless the key is F1 to F24.
    /// </summary>
    public bool IsValid => Key != Key.None && !IsModifierKey(Key) &&
                           ((Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0
                            || Key is >= Key.F1 and <= Key.F24);

    /// <summary>
    /// Key.System is also counted as a modifier here.
    /// </summary>
    public static bool IsModifierKey(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System;

    /// <summary>
    /// These bits are the Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN values.
    /// </summary>
    public uint NativeModifiers
        => (uint)((Modifiers.HasFlag(ModifierKeys.Alt) ? 0x0001 : 0)
               | (Modifiers.HasFlag(ModifierKeys.Control) ? 0x0002 : 0)
               | (Modifiers.HasFlag(ModifierKeys.Shift) ? 0x0004 : 0)
               | (Modifiers.HasFlag(ModifierKeys.Windows) ? 0x0008 : 0));

    public uint VirtualKey => (uint)KeyInterop.VirtualKeyFromKey(Key);

    public override string ToString()
    {
        var text = ModifiersToText(Modifiers);
        // With no modifiers, only the key name is returned, for example "F5". Otherwise the result
        // looks like "Ctrl+Shift+M".
        return text.Length == 0 ? KeyToText(Key) : $"{text}+{KeyToText(Key)}";
    }

    /// <summary>
    /// Modifier names always come out in the order Ctrl, Alt, Shift, Win.
    /// </summary>
    public static string ModifiersToText(ModifierKeys modifiers)
    {
        var parts = new List<string>(4);
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        return string.Join("+", parts);
    }

    /// <summary>
    /// Digit keys are written with char arithmetic: D5 - D0 = 5, which gives "5". Other keys go to
    /// the friendly table, then KeyConverter, then the enum name.
    /// </summary>
    private static string KeyToText(Key key) =>
        key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (key - Key.D0))).ToString() :
        FriendlyNames.Any(n => n.Key == key) ? FriendlyNames.First(n => n.Key == key).Name :
        KeyNames.ConvertToInvariantString(key) ?? key.ToString();

    private static readonly KeyConverter KeyNames = new();
    /// <summary>
    /// Parsing and formatting share this table, so these keys have the same spelling in both
    /// directions.
    /// </summary>
    private static readonly (Key Key, string Name)[] FriendlyNames =
    [
        (Key.Enter, "Enter"), (Key.Back, "Backspace"), (Key.Escape, "Esc"),
        (Key.Delete, "Delete"), (Key.PageUp, "PageUp"), (Key.PageDown, "PageDown"),
    ];

    /// <summary>
    /// This has no modifiers, so IsValid is false while IsKeyPress is true.
    /// </summary>
    public static readonly Hotkey Enter = new(ModifierKeys.None, Key.Enter);
}
