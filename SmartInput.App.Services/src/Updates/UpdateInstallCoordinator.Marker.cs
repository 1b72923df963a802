using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

internal sealed partial class UpdateInstallCoordinator
{
    /// <summary>
    /// Records the setup about to start in the update folder's marker, which
    /// <see cref="PendingUpdateMarker.Read"/> reads back once the setup has run.
    /// </summary>
    private void WriteMarker(UpdateTarget target, string setupPath, string logPath, bool windowVisible)
        => new PendingUpdateMarker(target.Version, _installedVersion, _time.GetUtcNow(), setupPath, logPath, windowVisible)
            .Write(_folder.MarkerPath);
}
