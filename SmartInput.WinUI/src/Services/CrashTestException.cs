namespace SmartInput.WinUI.Services;

/// <summary>The fault <see cref="CrashTestTrigger"/> raises on purpose, named after the site it was raised at.</summary>
internal sealed class CrashTestException(string site) : Exception($"Crash test ({site}).");
