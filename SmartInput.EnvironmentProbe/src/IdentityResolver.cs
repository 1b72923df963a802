/*
 * Grades how far a focused element's identity can be confirmed from its runtime id, its native
 * window handle and its first nonzero ancestor window checked against the foreground root, and
 * builds a lookup key from process and runtime id.
 */
using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Combines focused-element and ancestor metadata into a surface identity strength.</summary>
public static class IdentityResolver
{
    public static IdentityStrength Resolve(
        int[]? runtimeId,
        int nativeWindowHandle,
        IReadOnlyList<int> ancestorWindowHandles,
        int foregroundRootWindow,
        Func<int, int> getRootWindow,
        int maxRuntimeIdLength)
    {
        ArgumentNullException.ThrowIfNull(ancestorWindowHandles);
        ArgumentNullException.ThrowIfNull(getRootWindow);

        // A missing, empty or over-long runtime id yields at most Weak, and Weak only when a
        // native handle exists.
        if (runtimeId is not { Length: > 0 } || runtimeId.Length > maxRuntimeIdLength)
        {
            return nativeWindowHandle == 0
                ? IdentityStrength.Unavailable
                : IdentityStrength.Weak;
        }

        if (nativeWindowHandle != 0)
        {
            return IdentityStrength.Verified;
        }

        if (foregroundRootWindow == 0)
        {
            return IdentityStrength.Unavailable;
        }

        // Only the first nonzero ancestor decides the result. For example, ancestors [0, 42] with
        // foreground root 42 give Verified.
        foreach (var handle in ancestorWindowHandles)
        {
            if (handle == 0)
            {
                continue;
            }

            var root = getRootWindow(handle);
            return handle == foregroundRootWindow || root == foregroundRootWindow
                ? IdentityStrength.Verified
                : IdentityStrength.Unavailable;
        }

        return IdentityStrength.Unavailable;
    }

    public static string KeyFor(int[]? runtimeId, int processId)
    {
        if (runtimeId is null || runtimeId.Length == 0)
        {
            return string.Empty;
        }

        // For example, process 7 with runtime id [42, 3] gives "7:42.3".
        return $"{processId}:{string.Join('.', runtimeId)}";
    }
}
