// Stand-in for the WiX Burn engine (a host program) behind WixToolset.BootstrapperApplicationApi:
// a plain engine with the bundle's one MSI package, which it detects as absent. It installs nothing;
// it raises the callbacks Burn raises for such a bundle, in Burn's order, on the engine thread.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WixToolset.BootstrapperApplicationApi;

public abstract partial class BootstrapperApplication
{
    private sealed record Command(Display Display, LaunchAction Action, RelationType Relation) : IBootstrapperCommand;

    private sealed class Engine : IEngine
    {
        // The bundle's one MsiPackage (the bundle authoring is not in the repository).
        private const string PackageId = "CoCoTypingMsi";
        private const int InstallUserExit = unchecked((int)0x80070642); // ERROR_INSTALL_USEREXIT
        private const int NotFound = unchecked((int)0x80070490); // E_NOTFOUND

        private readonly BootstrapperApplication _application;
        private readonly BlockingCollection<Action> _work = new();
        private readonly ConcurrentDictionary<string, string> _variables = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _logGate = new();
        private PackageState _package = PackageState.Absent;
        private LaunchAction _planned;
        private int _exitCode;

        public Engine(BootstrapperApplication application, string[] arguments)
        {
            _application = application;
            var display = Display.Full;
            var action = LaunchAction.Install;
            var relation = RelationType.None;
            // Burn's switches, with "/" or "-".
            for (int i = 0; i < arguments.Length; i++)
            {
                switch (arguments[i].TrimStart('/', '-').ToLowerInvariant())
                {
                    case "quiet" or "q" or "silent" or "s": display = Display.None; break;
                    case "passive": display = Display.Passive; break;
                    case "uninstall": action = LaunchAction.Uninstall; break;
                    case "repair": action = LaunchAction.Repair; break;
                    case "modify": action = LaunchAction.Modify; break;
                    case "help" or "h" or "?": action = LaunchAction.Help; break;
                    case "burn.related.upgrade": relation = RelationType.Upgrade; break;
                    case "log" or "l" when i + 1 < arguments.Length: _variables["WixBundleLog"] = arguments[++i]; break;
                }
            }
            Command = new Command(display, action, relation);
            _variables["WixBundleVersion"] = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
            _variables["ProgramFiles64Folder"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\";
        }

        public IBootstrapperCommand Command { get; }

        /// <summary>Runs the queued engine work on this thread until Quit.</summary>
        public int Pump()
        {
            foreach (var work in _work.GetConsumingEnumerable())
            {
                work();
            }
            return _exitCode;
        }

        public void Detect() => _work.Add(() =>
        {
            // No related bundle or MSI is found: only the package's own state is reported.
            Raise(_application.DetectPackageComplete, new DetectPackageCompleteEventArgs { PackageId = PackageId, State = _package });
            Raise(_application.DetectComplete, new DetectCompleteEventArgs());
        });

        public void Plan(LaunchAction action) => _work.Add(() =>
        {
            _planned = action;
            Raise(_application.PlanComplete, new PlanCompleteEventArgs());
        });

        public void Apply(IntPtr hwndParent) => _work.Add(() =>
        {
            // ApplyBegin, elevation, registration, cache and execute, unregistration, ApplyComplete.
            Raise(_application.ElevateComplete, new ElevateCompleteEventArgs());
            Raise(_application.ExecuteBegin, new ExecuteBeginEventArgs());
            int status = 0;
            // Only an install of the absent package has anything to execute.
            if (_planned == LaunchAction.Install && _package == PackageState.Absent)
            {
                Raise(_application.ExecutePackageBegin, new ExecutePackageBeginEventArgs { PackageId = PackageId, Action = ActionState.Install, ShouldExecute = true });
                for (int percent = 20; percent <= 100 && status == 0; percent += 20)
                {
                    // A handler's Cancel stops the package as Windows Installer does on a user exit.
                    bool cancel = Raise(_application.ExecuteProgress, new ExecuteProgressEventArgs { OverallPercentage = percent }).Cancel;
                    cancel |= Raise(_application.Progress, new ProgressEventArgs { OverallPercentage = percent }).Cancel;
                    status = cancel ? InstallUserExit : 0;
                }
                Raise(_application.ExecutePackageComplete, new ExecutePackageCompleteEventArgs { PackageId = PackageId, Status = status });
                _package = status == 0 ? PackageState.Present : _package;
            }
            Raise(_application.ApplyComplete, new ApplyCompleteEventArgs { Status = status });
        });

        public void Quit(int exitCode)
        {
            _exitCode = exitCode;
            _work.CompleteAdding();
        }

        public bool ContainsVariable(string name) => _variables.ContainsKey(name);

        public string GetVariableString(string name) =>
            _variables.TryGetValue(name, out var value) ? value : throw new COMException("No variable " + name, NotFound);

        public void SetVariableString(string name, string value, bool formatted) => _variables[name] = value;

        /// <summary>Replaces each [Variable] with its value; an unknown one with nothing.</summary>
        public string FormatString(string format) =>
            Regex.Replace(format, @"\[([^\[\]]+)\]", match => _variables.GetValueOrDefault(match.Groups[1].Value, string.Empty));

        /// <summary>Dotted numbers compared part by part; a release sorts after its pre-releases.</summary>
        public int CompareVersions(string version1, string version2)
        {
            string[] first = version1.TrimStart('v', 'V').Split('-', 2), second = version2.TrimStart('v', 'V').Split('-', 2);
            int[] a = Numbers(first[0]), b = Numbers(second[0]);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int compared = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
                if (compared != 0)
                {
                    return compared;
                }
            }
            return first.Length != second.Length ? (first.Length == 1 ? 1 : -1)
                : first.Length == 1 ? 0 : string.CompareOrdinal(first[1], second[1]);
        }

        /// <summary>No related bundle is installed, so every name is not found.</summary>
        public string GetRelatedBundleVariable(string bundleId, string name) =>
            throw new COMException("No related bundle " + bundleId, NotFound);

        /// <summary>Appends to the /log file; without one, to the trace.</summary>
        public void Log(LogLevel level, string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            lock (_logGate)
            {
                if (_variables.TryGetValue("WixBundleLog", out var path) && path.Length > 0)
                {
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(line);
                }
            }
        }

        private static int[] Numbers(string version) =>
            version.Split('.').Select(part => int.TryParse(part, out var number) ? number : 0).ToArray();

        private T Raise<T>(EventHandler<T>? handler, T args)
        {
            handler?.Invoke(_application, args);
            return args;
        }
    }
}
