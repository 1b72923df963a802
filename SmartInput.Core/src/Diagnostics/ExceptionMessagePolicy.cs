namespace SmartInput.Core.Diagnostics;

/// <summary>
/// Decides which exception types' <c>Message</c> may enter diagnostics.
/// Exception messages demonstrably carry personal data in the deployed
/// user's COM-failure shapes (file paths, window titles), so the default
/// is redact-the-text-keep-the-class-and-code: the type plus HResult already
/// pins the failure, which is the diagnostic value; the prose adds only exposure.
/// </summary>
public static class ExceptionMessagePolicy
{
    //Exact runtime class names whose texts are framework-generated,
    //modifier-free and the engineers' voice.
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "System.ComponentModel.Win32Exception",
        "System.OutOfMemoryException",
        "System.InsufficientExecutionStackException",
        "System.NullReferenceException",
        "System.InvalidCastException",
        "System.IndexOutOfRangeException",
        "System.TypeLoadException",
        "System.MissingMethodException",
        "System.EntryPointNotFoundException",
        "System.DllNotFoundException",
        "System.StackOverflowException",
        "System.AccessViolationException",
        "System.DivideByZeroException",
        "System.OverflowException",
    };

    /// <summary>
    /// Matched by exact full name, so derived types are never allowed through their base class's
    /// entry.
    /// </summary>
    public static bool Allows(Type exceptionType) =>
        exceptionType.FullName is { } name && Allowed.Contains(name);
}
