using System;
using System.Windows.Controls;
using Fennovo.Setup.Logic;

namespace Fennovo.Setup;

/// <summary>The places a page's build fills: its body, its actions, and the footer's title and note.</summary>
internal sealed class PageParts
{
    public PageParts(Panel body, Panel actions)
    {
        Body = body;
        Actions = actions;
    }

    public Panel Body { get; }
    public Panel Actions { get; }
    public Func<SetupText, string>? FooterTitle { get; set; }
    public Func<SetupText, string>? FooterNote { get; set; }
}
