/*
 * Tests how KeystrokePlanner turns a character and its key-scan result into a keystroke chord, and
 * how MediaFormats classifies paths by their extension.
 */
using GarvaRen.Core.Services;

namespace GarvaRen.Core.Tests;

public class KeystrokeAndMediaTests
{
    [Fact]
    public void UnmappedCharacterBecomesUnicode()
        => Assert.Equal(KeystrokeChord.Unicode('€'), KeystrokePlanner.Plan('€', KeystrokePlanner.Unmapped, capsLockOn: true));

    [Fact]
    public void ScanBitsGiveKeyAndModifiers()
    {
        // 0x0632 read in the VkKeyScanW layout: key 0x32, control and alt bits set, shift bit
        // clear.
        var chord = KeystrokePlanner.Plan('@', 0x0632, capsLockOn: false);

        Assert.Equal(new KeystrokeChord(false, '@', 0x32, false, true, true), chord);
    }

    /// <summary>
    /// With Caps Lock on, shift is inverted for "a". For "!" shift stays set, since its shift bit
    /// 0x0100 is already on.
    /// </summary>
    [Theory]
    [InlineData('a', 0x0041, true)]
    [InlineData('!', 0x0131, true)]
    public void CapsLockFlipsShiftOnLettersOnly(char character, short scan, bool shift)
        => Assert.Equal(shift, KeystrokePlanner.Plan(character, scan, capsLockOn: true).Shift);

    /// <summary>
    /// The extension check ignores case. A bare "mp4" with no dot is not treated as a video.
    /// </summary>
    [Theory]
    [InlineData(@"C:\clips\movie.MP4", true, false)]
    [InlineData("/tmp/photo.jpeg", false, true)]
    [InlineData("notes.txt", false, false)]
    [InlineData("mp4", false, false)]
    public void MediaFormatsGoByExtension(string path, bool video, bool image)
    {
        Assert.Equal(video, MediaFormats.IsVideoFile(path));
        Assert.Equal(image, MediaFormats.IsImageFile(path));
    }
}
