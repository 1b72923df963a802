using System.ComponentModel;
using System.Runtime.InteropServices;
using static SmartInput.Windows.Environments.Interop.EnvironmentNativeMethods;

namespace SmartInput.Windows.Environments.Interop;

/// <summary>
/// A kill-on-close job object for the probe: closing it ends every process assigned to it and
/// their descendants. Off Windows it does nothing, so the probe can be launched there too.
/// </summary>
internal sealed class JobObjectOwner : IDisposable
{
    private nint _job;

    private JobObjectOwner(nint job) => _job = job;

    public static JobObjectOwner Create()
    {
        if (!OperatingSystem.IsWindows())
            return new JobObjectOwner(0);
        var job = CreateJobObject(0, null);
        if (job == 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        var limits = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        limits.BasicLimitInformation.LimitFlags = JobObjectLimitKillOnJobClose;
        if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref limits,
                (uint)Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
        {
            var error = Marshal.GetLastPInvokeError();
            CloseHandle(job);
            throw new Win32Exception(error);
        }
        return new JobObjectOwner(job);
    }

    public void Assign(nint processHandle)
    {
        if (_job != 0 && !AssignProcessToJobObject(_job, processHandle))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>Closes the job once; the host may dispose it on more than one path.</summary>
    public void Dispose()
    {
        var job = Interlocked.Exchange(ref _job, 0);
        if (job != 0)
            CloseHandle(job);
    }
}
