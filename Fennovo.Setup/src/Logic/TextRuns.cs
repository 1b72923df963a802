using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Fennovo.Setup.Logic;

/// <summary>
/// The one mark in setup texts, the same as the app's help texts: a run between backticks (a name,
/// a version) reads left to right inside text of either direction. Pages draw the runs; button labels
/// and accessible names get plain text.
/// </summary>
internal static class TextRuns
{
    public const char Mark = '`';
    private const char LeftToRightEmbedding = '\u202A';
    private const char PopDirectionalFormatting = '\u202C';

    /// <summary>The template with its {0}… filled; without arguments it is left as it is.</summary>
    public static string Format(string template, string[] arguments) =>
        arguments.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template, arguments);

    /// <summary>The runs in order, each with whether it is marked to read left to right.</summary>
    public static IReadOnlyList<(string Text, bool LeftToRight)> Parts(string text)
    {
        // The pieces alternate between outside and inside a marked pair, starting outside; empty
        // pieces keep their index so later runs stay on the right side of a mark.
        string[] pieces = text.Split(Mark);
        var parts = new List<(string, bool)>();
        for (int index = 0; index < pieces.Length; index++)
        {
            if (pieces[index].Length > 0)
            {
                parts.Add((pieces[index], index % 2 == 1));
            }
        }
        return parts;
    }

    /// <summary>
    /// The template as plain text. In Persian a marked run is wrapped in a left-to-right embedding so it keeps
    /// reading left to right without the mark; in English the marks are dropped.
    /// </summary>
    public static string PlainFor(SetupText text, string template) =>
        text.Language == SetupLanguage.Persian
            ? string.Concat(Parts(template).Select(part => part.LeftToRight ? LeftToRightEmbedding + part.Text + PopDirectionalFormatting : part.Text))
            : template.Replace(Mark.ToString(), string.Empty);
}
