/*
 * Carries one hotkey as its display text, an integer of modifier flags and an unsigned virtual key
 * code.
 */
namespace ValmeRio.Shared;

public sealed record RadarHotkeySpec(string DisplayText, int ModifierFlags, uint VirtualKey);
