namespace SmartInput.EnvironmentProbe;

using System.Runtime.InteropServices;
using SmartInput.Core.Environments;

/// <summary>
/// Turns probe exceptions into the ObservationStatus vocabulary; anything unrecognised becomes
/// SurfaceUnresolved, so an unknown failure is treated as an unresolved surface rather than
/// success.
/// </summary>
public static class ProbeFailureMapper {
    private const int UiaETimeout = unchecked((int)0x80131505);
    private const int UiaEElementNotAvailable = unchecked((int)0x80040201);
    private const int UiaENotSupported = unchecked((int)0x80040204);
    private const int EAccessDenied = unchecked((int)0x80070005);
    private const int RpcEDisconnected = unchecked((int)0x80010108);
    private const int RpcServerUnavailable = unchecked((int)0x800706BA);

    /// <summary>
    /// Order matters only in that COMException is routed to the HRESULT table; the managed
    /// exception types are matched by type before that.
    /// </summary>
    public static ObservationStatus Map(Exception exception) {
        ArgumentNullException.ThrowIfNull(exception);
        return exception switch {
            TimeoutException or OperationCanceledException => ObservationStatus.ProviderTimeout,
            UnauthorizedAccessException => ObservationStatus.AccessDenied,
            NotSupportedException => ObservationStatus.Unsupported,
            COMException com => MapHResult(com.HResult),
            _ => ObservationStatus.SurfaceUnresolved
        };
    }

    /// <summary>Maps the internal failure status to the contract-bounded reason code, or empty for none.</summary>
    public static string ReasonCodeFor(ObservationStatus status) => status switch {
        ObservationStatus.ProviderTimeout => "ProviderTimeout",
        ObservationStatus.AccessDenied => "AccessDenied",
        ObservationStatus.ElementGone => "ElementGone",
        ObservationStatus.ProviderContractViolation => "ProviderContractViolation",
        _ => string.Empty
    };

    /// <summary>
    /// Disconnected or unavailable RPC servers count as ElementGone, the same as an element that is
    /// no longer available, because the provider process behind the surface is gone.
    /// </summary>
    private static ObservationStatus MapHResult(int hresult) => hresult switch {
        UiaETimeout => ObservationStatus.ProviderTimeout,
        UiaEElementNotAvailable or RpcEDisconnected or RpcServerUnavailable => ObservationStatus.ElementGone,
        UiaENotSupported => ObservationStatus.Unsupported,
        EAccessDenied => ObservationStatus.AccessDenied,
        _ => ObservationStatus.SurfaceUnresolved
    };
}
