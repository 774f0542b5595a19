namespace GarvaRen.Core.Services;

/// <summary>
/// Turns a <c>VK | shift&lt;&lt;8 | ctrl&lt;&lt;9 | alt&lt;&lt;10</c> flag value from
/// <c>VkKeyScanA/W</c> into the concrete key chord we need to synthesize —
/// including CapsLock compensation so the typed letter's case survives.
/// </summary>
public static class KeystrokePlanner
{
    /// <summary>
    /// VkKeyScan reports -1 (both bytes 0xFF) when no key on the layout produces the character.
    /// </summary>
    public const short Unmapped = unchecked((short)0xFFFF);

    /// <summary>
    /// Unmappable characters become a Unicode chord; otherwise the low byte is the key and bits 8
    /// to 10 are Shift, Ctrl and Alt.
    /// </summary>
    public static KeystrokeChord Plan(char character, short vkKeyScan, bool capsLockOn)
    {
        if (vkKeyScan == Unmapped)
            return KeystrokeChord.Unicode(character);

        byte virtualKey = unchecked((byte)(vkKeyScan & 0xFF));
        bool shift = (vkKeyScan & 0x100) != 0;
        bool control = (vkKeyScan & 0x200) != 0;
        bool alt = (vkKeyScan & 0x400) != 0;

        // With CapsLock on, letter keys A to Z (0x41 to 0x5A) come out in the opposite case, so
        // Shift flips: "a" with Caps needs Shift held.
        if (capsLockOn && virtualKey is >= 0x41 and <= 0x5A)
            shift = !shift;

        return new KeystrokeChord(false, character, virtualKey, shift, control, alt);
    }
}

/// <summary>One key-stroke to synthesize on the active window.</summary>
/// <param name="IsUnicode">True for UTF-16 substitution (non-Latin glyphs), false for VK chords.</param>
public readonly record struct KeystrokeChord(
    bool IsUnicode,
    char Character,
    byte VirtualKey,
    bool Shift,
    bool Control,
    bool Alt)
{
    /// <summary>
    /// Unicode chords carry only the character; key and modifiers stay zero.
    /// </summary>
    public static KeystrokeChord Unicode(char character)
        => new(true, character, 0, false, false, false);
}
