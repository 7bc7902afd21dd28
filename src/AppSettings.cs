using System.Text.Json;
using System.Windows.Forms;

namespace SnapMark;

/// <summary>The user's slice of the app's JSON settings file
/// (%LOCALAPPDATA%\SnapMark\settings.json): the four hotkeys that can be reassigned. Best-effort;
/// corrupt or missing file reads as defaults.</summary>
internal sealed class AppSettings
{
	private sealed class HotkeyDto
	{
		public uint Mods { get; set; }
		public string? Key { get; set; }
	}

	private sealed class Dto
	{
		public HotkeyDto?[]? Hotkeys { get; set; }
	}

	/// <summary>Number of hotkey slots.</summary>
	public const int Slots = 4;
	public const int ClipboardSlot = 2;
	public const int RecordSlot = 3;

	/// <summary>
	/// Slot defaults are PrtScn, Ctrl+Alt+Shift+S (0x7), Shift+PrtScn (0x4) and Ctrl+Shift+PrtScn
	/// (0x6).
	/// </summary>
	public static readonly HotkeySpec[] DefaultHotkeys =
	[
		new(0x0, Keys.PrintScreen),
		new(0x7, Keys.S),
		new(0x4, Keys.PrintScreen),
		new(0x6, Keys.PrintScreen),
	];

	/// <summary>
	/// A copy, so assigning a slot never changes DefaultHotkeys.
	/// </summary>
	public HotkeySpec[] Hotkeys = (HotkeySpec[])DefaultHotkeys.Clone();

	private static string FilePath => PathOverride ?? Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnapMark", "settings.json");

	/// <summary>Redirects FilePath when set.</summary>
	internal static string? PathOverride;

	public static AppSettings Load()
	{
		var s = new AppSettings();
		try
		{
			if (!File.Exists(FilePath))
				return s;
			var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(FilePath));
			if (dto?.Hotkeys is null)
				return s;
			// Entries past Slots are ignored, and a slot left null here stays null in Hotkeys.
			var keys = new HotkeySpec[Slots];
			for (int i = 0; i < Slots; i++)
			{
				// A file with fewer entries keeps the defaults for the missing ones; a null entry or
				// an unparsable key name leaves that slot empty.
				if (i >= dto.Hotkeys.Length)
				{
					keys[i] = DefaultHotkeys[i];
					continue;
				}
				var h = dto.Hotkeys[i];
				if (h is not null && Enum.TryParse<Keys>(h.Key, out var result))
					keys[i] = new HotkeySpec(h.Mods, result);
			}
			// Replaced only after every slot is read, so any exception falls to the empty catch
			// with the defaults kept.
			s.Hotkeys = keys;
		}
		catch
		{
		}
		return s;
	}

	public void Save()
	{
		// Unlike Load, Save has no catch, so IO errors reach the caller.
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
		var dto = new Dto
		{
			Hotkeys = [.. Hotkeys.Select(h => h is null ? null : new HotkeyDto { Mods = h.Mods, Key = h.Key.ToString() })],
		};
		File.WriteAllText(FilePath, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
	}
}
