namespace SmartInput.App.Services;

/// <summary>
/// Runs the controller's editor work away from the keyboard hook: a drain on each signal and a
/// held-key watchdog while keys are held. <see cref="DedicatedEditorWorker"/> is the real one; a
/// test hands in its own and drains by hand.
/// </summary>
internal interface IEditorWorkScheduler : IDisposable
{
    long NowMilliseconds { get; }

    void Start(Action drain, Action watchdog, Func<bool> keysHeld);

    void Signal();
}
