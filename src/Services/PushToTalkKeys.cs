namespace Mivovo.Services;

/// <summary>
/// The keys Mivovo can push to talk on, and how they're named. Virtual-key codes are the common
/// connection here: the hook and the key test both report one, and the buffer stores one. This is
/// the single list of what's allowed and what it's called.
/// </summary>
public static class PushToTalkKeys
{
    /// <summary>Right Ctrl — the hold-talk default.</summary>
    public const int Default = 163; // VK_RCONTROL

    /// <summary>
    /// These are the Windows virtual-key codes for the middle mouse button and the two side
    /// buttons.
    /// </summary>
    public const int MiddleMouse = 4;
    public const int MouseSide1 = 5;
    public const int MouseSide2 = 6;

    /// <summary>Anything a key test MIGHT show can be chosen — a deliberately wide range,
    /// because someone bound to an unusual key shouldn't be locked out of choosing it back.
    /// Used for filtering what a key test shows, NOT for deciding whether a key may be used.</summary>
    public static bool CanBeChosen(int virtualKey) =>
        virtualKey > 0 && virtualKey < 256
        && virtualKey is not
            (1 or 2       // left and right mouse buttons
            or 27         // Escape: how you back out of rebinding
            or 91 or 92); // Win Start: opens the Start menu mid-setup

    /// <summary>
    /// 1 to 6, except 3, which is not a mouse button.
    /// </summary>
    public static bool IsMouseButton(int virtualKey) =>
        virtualKey is >= 1 and <= 6 && virtualKey != 3;

    /// <summary>Keys that put a character into the message box. These stay OFF the
    /// keyboard, because the buffer swallows the key system-wide — bound to space, every
    /// space you type into any app would vanish into the buffer.</summary>
    public static bool IsTypingKey(int virtualKey) =>
        virtualKey is (>= 48 and <= 57) or (>= 65 and <= 90) // the number row and letters
            or (>= 96 and <= 111)               // numpad
            or (>= 186 and <= 192)              // ; = , - . / `
            or (>= 219 and <= 222)              // [ \ ] '
            or 32 or 13 or 8 or 9               // space, enter, backspace, tab
            or (>= 33 and <= 40) or (>= 45 and <= 46); // navigation: arrows, home, delete

    /// <summary>
    /// No two cases overlap, so the order of the switch is not relied on. For example, 0x70 is F1
    /// and 0x87 is F24, 0x60 is Numpad 0, and letters and digits show as their own character. 0x6C
    /// has no case and shows as "Key 108".
    /// </summary>
    public static string NameOf(int virtualKey) => virtualKey switch
    {
        >= 0x70 and <= 0x87 => $"F{virtualKey - 0x6F}",
        >= 0x60 and <= 0x69 => $"Numpad {virtualKey - 0x60}",
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)virtualKey).ToString(),
        0x6A => "Numpad *",
        0x6B => "Numpad +",
        0x6D => "Numpad -",
        0x6E => "Numpad .",
        0x6F => "Numpad /",
        MiddleMouse => "Middle mouse button",
        MouseSide1 => "Mouse 4 (side button)",
        MouseSide2 => "Mouse 5 (side button)",
        8 => "Backspace",
        9 => "Tab",
        13 => "Enter",
        16 => "Shift",
        17 => "Ctrl",
        18 => "Alt",
        19 => "Pause",
        20 => "Caps Lock",
        32 => "Space",
        33 => "Page Up",
        34 => "Page Down",
        35 => "End",
        36 => "Home",
        37 => "Left arrow",
        38 => "Up arrow",
        39 => "Right arrow",
        40 => "Down arrow",
        44 => "Print Screen",
        45 => "Insert",
        46 => "Delete",
        93 => "Menu key",
        0x90 => "Num Lock",
        0x91 => "Scroll Lock",
        0xA0 => "Left Shift",
        0xA1 => "Right Shift",
        0xA2 => "Left Ctrl",
        0xA3 => "Right Ctrl",
        0xA4 => "Left Alt",
        0xA5 => "Right Alt",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "` (the key left of 1)",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => $"Key {virtualKey}",
    };
}
