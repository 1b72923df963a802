using System.Runtime.InteropServices;

namespace SmartInput.App.Services.ApplicationFonts;

/// <summary>Word's default font for new documents: the Normal style of the Normal template.</summary>
internal interface IWordFontBridge
{
    /// <summary>True when Word is registered on this machine.</summary>
    bool IsInstalled { get; }

    WordFontSnapshot Read();

    /// <summary>Sets the Latin (<paramref name="name"/>) and complex-script (<paramref name="nameBi"/>)
    /// font, saves the template and returns what it then holds.</summary>
    WordFontSnapshot Write(string name, string nameBi);
}

/// <summary>
/// Word through COM automation: starts a hidden instance, opens the Normal template as a document,
/// reads or sets its Normal style's <c>Font.Name</c> and <c>Font.NameBi</c>, and quits. Called only
/// while Word is not running, so the user's own instance is never driven.
/// </summary>
internal sealed class WordFontBridge : IWordFontBridge
{
    private const string ProgId = "Word.Application";
    private const int WdStyleNormal = -1;
    private const int WdDoNotSaveChanges = 0;
    private const int WdAlertsNone = 0;

    public bool IsInstalled => Type.GetTypeFromProgID(ProgId) is not null;

    public WordFontSnapshot Read() => WithNormalStyle(save: false, _ => { });

    public WordFontSnapshot Write(string name, string nameBi) => WithNormalStyle(save: true, font =>
    {
        font.Name = name;
        font.NameBi = nameBi;
    });

    private static WordFontSnapshot WithNormalStyle(bool save, Action<dynamic> change)
    {
        var type = Type.GetTypeFromProgID(ProgId) ?? throw new InvalidOperationException("Word is not installed.");
        dynamic word = Activator.CreateInstance(type)!;
        try
        {
            word.Visible = false;
            word.DisplayAlerts = WdAlertsNone;
            dynamic template = word.NormalTemplate.OpenAsDocument();
            try
            {
                dynamic font = template.Styles[WdStyleNormal].Font;
                change(font);
                if (save)
                    template.Save();
                return new WordFontSnapshot((string)font.Name, (string)font.NameBi);
            }
            finally
            {
                template.Close(WdDoNotSaveChanges);
            }
        }
        finally
        {
            word.Quit(WdDoNotSaveChanges);
            Marshal.FinalReleaseComObject(word);
        }
    }
}
