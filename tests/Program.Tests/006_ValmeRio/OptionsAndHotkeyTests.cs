using ValmeRio.Shared;

namespace Program.Tests.ValmeRio;

public class OptionsAndHotkeyTests
{
    [Fact]
    public void ParseReadsLaunchOptionsWithDefaultsAndClamps()
    {
        var defaults = SidecarOptions.Parse([]);
        Assert.Equal(new SidecarOptions(null, null, 1320, 820, null, false, "Tab", null, null, null, null, null, null), defaults);

        var options = SidecarOptions.Parse([
            "--pid", "12", "--owner-pid", "34", "--width", "99999", "--height", "10", "--feed", "f.json",
            "--minimized", "--hotkey", "shift+ctrl+f5", "--supplemental-motion-map", " ", "--supplemental-pid", "0",
            "--supplemental-motion-map-2", "m2", "--supplemental-pid-2", "56", "--active-player-count", "7",
            "--active-player-mask", "0x41", "--primary-motion-map", "m1", "--unknown"]);

        Assert.Equal(new SidecarOptions(12, 34, 2560, 620, "f.json", true, "Ctrl+Shift+F5", null, null, "m2", 56, null, 1, "m1"), options);
    }

    [Fact]
    public void ValueFlagsConsumeTheirArgumentAndBadMasksKeepTheLastValidOne()
    {
        // "--hidden" is eaten as the pid's value, so it never sets Hidden.
        var options = SidecarOptions.Parse(["--pid", "--hidden", "--active-player-mask", "5", "--active-player-mask", "64", "--width"]);

        Assert.Null(options.Pid);
        Assert.False(options.Hidden);
        Assert.Equal(5, options.ActivePlayerMask);
        Assert.Equal(1320, options.Width);
        Assert.Equal(3, SidecarOptions.Parse(["--active-player-count", "3"]).ActivePlayerCount);
    }

    [Theory]
    [InlineData("shift+ctrl+f5", "Ctrl+Shift+F5", 0x6, 0x74u)]
    [InlineData("q", "Q", 0, 0x51u)]
    [InlineData("Alt+F24", "Alt+F24", 0x1, 0x87u)]
    [InlineData("control+D5", "Ctrl+5", 0x2, 0x35u)]
    [InlineData("NumPad7", "Numpad 7", 0, 0x67u)]
    [InlineData("Prior", "Page Up", 0, 0x21u)]
    [InlineData(" ", "Tab", 0, 0x09u)]
    public void TryParseGivesLabelModifiersAndKey(string text, string display, int modifiers, uint key)
    {
        Assert.True(RadarHotkeyBinding.TryParse(text, out var spec));
        Assert.Equal(new RadarHotkeySpec(display, modifiers, key), spec);
    }

    [Theory]
    [InlineData("+")]
    [InlineData("Ctrl")]
    [InlineData("Ctrl+A+B")]
    [InlineData("F25")]
    public void UnreadableHotkeysFailAndFallBackToTab(string text)
    {
        Assert.False(RadarHotkeyBinding.TryParse(text, out _));
        Assert.Equal(new RadarHotkeySpec("Tab", 0, 0x09), RadarHotkeyBinding.ParseOrDefault(text));
    }

    [Fact]
    public void EveryDisplayLabelParsesBackToItsKey()
    {
        var names = new List<string>
        {
            "Back", "Tab", "Return", "Pause", "Capital", "Escape", "Space", "Prior", "Next", "End", "Home",
            "Left", "Up", "Right", "Down", "Snapshot", "Insert", "Delete", "Multiply", "Add", "Subtract",
            "Decimal", "Divide", "NumLock", "Scroll", "Oem1", "OemPlus", "OemComma", "OemMinus", "OemPeriod",
            "Oem2", "Oem3", "Oem4", "Oem5", "OemBackslash", "Oem6", "Oem7",
        };
        for (var c = 'A'; c <= 'Z'; c++) names.Add(c.ToString());
        for (var d = 0; d <= 9; d++) { names.Add(d.ToString()); names.Add($"NumPad{d}"); }
        for (var f = 1; f <= 24; f++) names.Add($"F{f}");

        foreach (var name in names)
        for (var combination = 0; combination < 8; combination++)
        {
            Assert.True(RadarHotkeyBinding.TryCreate(name, (combination & 1) != 0, (combination & 2) != 0, (combination & 4) != 0, out var spec));
            Assert.Equal(spec, RadarHotkeyBinding.ParseOrDefault(RadarHotkeyBinding.NormalizeOrDefault(spec.DisplayText)));
        }
    }

    [Fact]
    public void TheExtraBackslashKeyHasItsOwnCode()
    {
        Assert.Equal(0xE2u, RadarHotkeyBinding.ParseOrDefault("OemBackslash").VirtualKey);
        Assert.Equal(0xE2u, RadarHotkeyBinding.ParseOrDefault("Ctrl+Oem102").VirtualKey);
        Assert.Equal(0xDCu, RadarHotkeyBinding.ParseOrDefault("OemPipe").VirtualKey);
    }
}
