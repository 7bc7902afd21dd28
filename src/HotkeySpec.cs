using System.Windows.Forms;

namespace SnapMark;

/// <summary>Modifiers + key for the caller-configurable hotkeys.</summary>
internal sealed record HotkeySpec(uint Mods, Keys Key)
{
	/// <summary>
	/// Mods uses the bits 0x1 Alt, 0x2 Ctrl, 0x4 Shift and 0x8 Win, as Parts reads them.
	/// </summary>
	public const uint MOD_ALT = 0x1;
	public const uint MOD_CONTROL = 0x2;
	public const uint MOD_SHIFT = 0x4;
	public const uint MOD_WIN = 0x8;

	/// <summary>["Ctrl", "Shift", "A"] — for the little key-cap boxes.</summary>
	public string[] Parts
	{
		get
		{
			// Modifiers always come in the order Win, Ctrl, Alt, Shift, with the key last. For
			// example, Mods 0x6 with PrintScreen gives ["Ctrl", "Shift", "PrtScn"].
			var p = new List<string>();
			if ((Mods & MOD_WIN) != 0)
				p.Add("Win");
			if ((Mods & MOD_CONTROL) != 0)
				p.Add("Ctrl");
			if ((Mods & MOD_ALT) != 0)
				p.Add("Alt");
			if ((Mods & MOD_SHIFT) != 0)
				p.Add("Shift");
			p.Add(KeyName(Key));
			return p.ToArray();
		}
	}

	public override string ToString() => string.Join("+", Parts);

	/// <summary>Short display name for a key.</summary>
	public static string KeyName(Keys k) => k switch
	{
		>= Keys.D0 and <= Keys.D9 => ((char)('0' + (k - Keys.D0))).ToString(),
		>= Keys.NumPad0 and <= Keys.NumPad9 => $"Num {k - Keys.NumPad0}",
		Keys.PrintScreen => "PrtScn",
		Keys.PageUp => "PgUp",
		Keys.PageDown => "PgDn",
		Keys.Enter => "Enter",
		Keys.Escape => "Esc",
		Keys.CapsLock => "CapsLock",
		Keys.Delete => "Del",
		Keys.Insert => "Ins",
		Keys.Back => "Backspace",
		Keys.Space => "Space",
		Keys.Oemcomma => ",",
		Keys.OemPeriod => ".",
		Keys.OemMinus => "-",
		Keys.Oemplus => "=",
		Keys.OemSemicolon => ";",
		Keys.OemQuestion => "/",
		Keys.OemOpenBrackets => "[",
		Keys.OemCloseBrackets => "]",
		Keys.OemPipe => "\\",
		Keys.Oemtilde => "`",
		Keys.Oem7 => "'",
		Keys.Scroll => "ScrLk",
		Keys.Decimal => "Num .",
		Keys.Divide => "Num /",
		Keys.Multiply => "Num *",
		Keys.Add => "Num +",
		Keys.Subtract => "Num -",
		_ => k.ToString(),
	};

	/// <summary>Pressing a modifier by itself isn't a hotkey yet — wait for the real key.</summary>
	public static bool IsModifierKey(Keys k) =>
		k is (>= Keys.ShiftKey and <= Keys.Menu) or Keys.LWin or Keys.RWin or (>= Keys.LShiftKey and <= Keys.RMenu);

	/// <summary>Why a hotkey can't be used, or null if it's fine. Without modifiers only the function
	/// keys, ScrLk, Pause and PrtScn are accepted; Shift alone with a letter, digit, Space or
	/// punctuation key would block typing it. Shift+PrtScn stays allowed.</summary>
	public static string? Problem(HotkeySpec spec)
	{
		// Checked first, so a lone modifier reports the missing key rather than the missing
		// modifier.
		if (IsModifierKey(spec.Key))
			return "Add a key to go with the modifiers";
		bool bareAllowed = spec.Key is (>= Keys.F1 and <= Keys.F24) or Keys.Scroll or Keys.Pause or Keys.PrintScreen;
		if (spec.Mods == 0 && !bareAllowed)
			return "Add Ctrl, Alt or Win to that key";
		// The Shift test needs Mods == 0x4 exactly, so Ctrl+Shift+A passes. PrtScn is outside this
		// set, which keeps Shift+PrtScn allowed.
		bool letters = spec.Key is (>= Keys.A and <= Keys.Z) or (>= Keys.D0 and <= Keys.D9) or Keys.Space
			or (>= Keys.OemSemicolon and <= Keys.OemBackslash); // the OEM punctuation range
		if (spec.Mods == MOD_SHIFT && letters)
			return "Shift + a letter would block capitals";
		return null;
	}
}
