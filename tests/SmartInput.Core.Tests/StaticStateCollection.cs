namespace SmartInput.Core.Tests;

/// <summary>
/// These tests share static state, so they never run alongside other collections.
/// </summary>
[CollectionDefinition("Static state", DisableParallelization = true)]
public sealed class StaticStateCollection;
