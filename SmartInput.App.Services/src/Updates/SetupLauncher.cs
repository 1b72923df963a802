using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

/// <summary>Starts the setup. <see cref="SetupLauncher"/> is the Windows one.</summary>
internal interface ISetupLauncher
{
    /// <summary>Starts the process; throws <see cref="System.ComponentModel.Win32Exception"/> when Windows refuses.</summary>
    ISetupProcess Start(ProcessStartInfo startInfo);
}

/// <summary>A started setup.</summary>
internal interface ISetupProcess : IDisposable
{
    int Id { get; }

    /// <summary>The full path of the running image, or null when it cannot be read.</summary>
    string? ImagePath();

    /// <summary>Waits for the setup to end and returns its exit code.</summary>
    Task<int> WaitForExitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts the setup through the shell, so that its manifest's elevation prompt is shown (a
/// declined prompt surfaces as Win32 error 1223), with the silent command line of
/// <see cref="SetupCommandLine"/>.
/// </summary>
internal sealed class SetupLauncher : ISetupLauncher
{
    public static ProcessStartInfo CreateStartInfo(string setupPath, string logPath)
        => new(setupPath, SetupCommandLine.Arguments(logPath))
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(setupPath)!,
        };

    public ISetupProcess Start(ProcessStartInfo startInfo)
        => new Started(Process.Start(startInfo)
            ?? throw new InvalidOperationException("The setup did not start a process."));

    private sealed class Started(Process process) : ISetupProcess
    {
        public int Id => process.Id;

        public string? ImagePath()
        {
            // The limited query right that an elevated setup still grants to its starter.
            var name = new StringBuilder(32768);
            int length = name.Capacity;
            return QueryFullProcessImageName(process.SafeHandle, 0, name, ref length) ? name.ToString(0, length) : null;
        }

        public async Task<int> WaitForExitAsync(CancellationToken cancellationToken)
        {
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode;
        }

        public void Dispose() => process.Dispose();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(
        Microsoft.Win32.SafeHandles.SafeProcessHandle process, uint flags, StringBuilder name, ref int size);
}
