using System.Globalization;
using System.Runtime.CompilerServices;

namespace SmartInput.Core.Diagnostics;

/// <summary>
/// Formats an interpolated diagnostic line directly only when tracing is on.
/// Implicit conversion keeps ordinary string call sites unchanged while
/// inline `$""` arguments gain the allocation-shape guard.
/// </summary>
[InterpolatedStringHandler]
public ref struct DiagnosticMessageHandler
{
    private DefaultInterpolatedStringHandler _inner;
    private readonly bool _enabled;

    /// <summary>
    /// Setting shouldAppend to false makes the compiler skip every Append call, so the arguments
    /// are never formatted while tracing is off.
    /// </summary>
    public DiagnosticMessageHandler(int literalLength, int formattedCount, out bool shouldAppend)
    {
        _enabled = shouldAppend = DiagnosticLog.IsEnabled;
        _inner = _enabled
            ? new DefaultInterpolatedStringHandler(
                literalLength, formattedCount, CultureInfo.InvariantCulture)
            : default;
    }
    public void AppendLiteral(string value) => _inner.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => _inner.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string format) => _inner.AppendFormatted(value, format);
    public void AppendFormatted(string? value) => _inner.AppendFormatted(value);

    /// <summary>
    /// Returns "" when disabled because _inner was left as default.
    /// </summary>
    internal string ToStringAndClear() => _enabled ? _inner.ToStringAndClear() : string.Empty;
}
