namespace Fennovo.Setup.Logic;

/// <summary>Which first page the setup shows, from what was asked and what is installed.</summary>
internal enum SetupMode
{
    /// <summary>Before detection, or a request the setup has no page for.</summary>
    Unsupported,
    Install,
    /// <summary>An older Fennovo is installed.</summary>
    Update,
    /// <summary>This version is installed: repair or uninstall.</summary>
    Maintenance,
    Uninstall,
    /// <summary>A newer Fennovo is installed; this setup offers nothing.</summary>
    NewerInstalled,
    /// <summary>The command-line help page.</summary>
    Help,
}

/// <summary>What the setup asked the engine to plan.</summary>
internal enum PlannedAction
{
    None,
    Install,
    Repair,
    Uninstall,
}

/// <summary>What the command line asked for, in the setup's own terms.</summary>
internal enum RequestedAction
{
    Install,
    Uninstall,
    Repair,
    Modify,
    Help,
    Other,
}

/// <summary>The language of the setup's pages, and the one chosen for the app.</summary>
internal enum SetupLanguage
{
    English,
    Persian,
}

/// <summary>What the progress page offers about cancelling.</summary>
internal enum CancelOffer
{
    /// <summary>The cancel button is there and works.</summary>
    Offered,
    /// <summary>Cancel was asked for: the page says so and the button is disabled.</summary>
    Cancelling,
    /// <summary>Past the point of no return: no cancel button.</summary>
    Gone,
}

/// <summary>What is installed, compared with this setup.</summary>
internal enum InstalledRelation
{
    None,
    Older,
    Same,
    Newer,
}
