using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace SmartInput.Windows.Input;

public sealed partial class InputInjector
{
    /// <summary>
    /// Selects the source by searching the caret's paragraph for it, for editors whose character
    /// offsets do not isolate it. Only an occurrence that ends at the caret is the word just typed.
    /// </summary>
    /// <returns>Whether such an occurrence was found and selected; the caller confirms the selection.</returns>
    private static bool TrySelectByFindText(TextPattern textPattern, TextPatternRange selection, string source)
    {
        // The caret's paragraph, cut off at the caret.
        var searched = selection.Clone();
        searched.ExpandToEnclosingUnit(TextUnit.Paragraph);
        searched.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection, TextPatternRangeEndpoint.End);
        var found = searched.FindText(source, backward: true, ignoreCase: false);
        if (found is null
            || found.CompareEndpoints(TextPatternRangeEndpoint.End, selection, TextPatternRangeEndpoint.End) != 0)
        {
            return false;
        }
        found.Select();
        Selection.MarkOpen();
        return true;
    }
}
