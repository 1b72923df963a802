using SmartInput.Core.Diagnostics;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

/// <summary>
/// The applications that the Persian-digit preference deliberately does not touch.
/// </summary>
/// <remarks>
/// Spreadsheets, code editors and terminals are excluded by process name; console windows are
/// excluded by window class as well, because a terminal window can host any shell.
/// </remarks>
public static class PersianDigitRoute
{
	/// <summary>
	/// Matched case-insensitively against the process name without its extension.
	/// </summary>
	private static readonly string[] Spreadsheets = ["excel", "soffice", "et", "gnumeric", "calc"];
	private static readonly string[] CodeEditors =
	[
		"code", "code - insiders", "cursor", "windsurf", "devenv", "rider64", "idea64", "pycharm64",
		"webstorm64", "clion64", "goland64", "phpstorm64", "rubymine64", "datagrip64",
		"androidstudio64", "sublime_text", "notepad++", "atom", "zed", "gvim", "nvim-qt", "emacs"
	];
	internal static readonly string[] Terminals =
	[
		"windowsterminal", "openconsole", "conhost", "cmd", "powershell", "pwsh", "wezterm-gui",
		"alacritty", "mintty", "putty", "conemu", "conemu64", "kitty", "hyper", "tabby"
	];
	// Window classes of console and terminal hosts.
	internal static readonly string[] ConsoleClasses =
		["ConsoleWindowClass", "CASCADIA_HOSTING_WINDOW_CLASS", "PseudoConsoleWindow", "mintty", "VirtualConsoleClass", "PuTTY"];

	// The last answer, cached per focused window, foreground window and their processes. It is
	// replaced as a whole record, so a reader never sees a mixed answer.
	private sealed record Answer(nint Window, uint ProcessId, nint Foreground, uint ForegroundProcessId, bool Excluded);
	private static Answer? _last;

	/// <summary>
	/// Decides the preference by the destination application's process name and window class.
	/// </summary>
	public static bool IsExcluded(string processName, string windowClass)
		=> IsExcludedProcess(processName) || ConsoleClasses.Contains(windowClass, StringComparer.Ordinal);

	/// <summary>
	/// The half of the decision that needs only the process name.
	/// </summary>
	public static bool IsExcludedProcess(string processName)
		=> !string.IsNullOrEmpty(processName) &&
			(Spreadsheets.Contains(processName, StringComparer.OrdinalIgnoreCase) ||
			 CodeEditors.Contains(processName, StringComparer.OrdinalIgnoreCase) ||
			 Terminals.Contains(processName, StringComparer.OrdinalIgnoreCase));

	public static bool Focused()
	{
		var window = UnicodeBatchLossRoute.FocusedWindow();
		// With no focused window the preference applies and nothing is cached.
		if (window == nint.Zero) return false;
		var foreground = NativeMethods.GetForegroundWindow();
		NativeMethods.GetWindowThreadProcessId(window, out var processId);
		uint foregroundProcess = 0;
		// A zero foreground leaves its process at 0, which is also part of the cache key.
		if (foreground != nint.Zero) NativeMethods.GetWindowThreadProcessId(foreground, out foregroundProcess);
		// The cached answer is reused only when all four of window, process, foreground and
		// foreground process match; any change among them recomputes the answer.
		if (Volatile.Read(ref _last) is { } answer && answer.Window == window && answer.ProcessId == processId &&
		    answer.Foreground == foreground && answer.ForegroundProcessId == foregroundProcess) return answer.Excluded;
		var excluded = IsExcluded(UnicodeBatchLossRoute.ProcessNameOf(window), UnicodeBatchLossRoute.ClassNameOf(window));
		// Only a not-yet-excluded answer is widened, so the foreground check can add an exclusion
		// but never remove one.
		if (!excluded && foreground != nint.Zero && foregroundProcess != processId)
			// A focused window owned by another process than the foreground one is judged
			// by the foreground process too.
			excluded = IsExcludedProcess(UnicodeBatchLossRoute.ProcessNameOf(foreground));
		Volatile.Write(ref _last, new(window, processId, foreground, foregroundProcess, excluded));
		return excluded;
	}
}
