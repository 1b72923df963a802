using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;

namespace SmartInput.WinUI.Tests;

public class TextAndHelpTests
{
    [Fact]
    public void Every_interface_text_has_English_and_Persian_text_with_matching_placeholders()
    {
        Assert.Empty(TextCatalog.FindProblems(UiText.Table(UiLanguage.English), UiText.Table(UiLanguage.Persian)));
    }

    [Fact]
    public void Every_help_topic_has_its_own_text_in_both_languages()
    {
        // Sequence equality: HelpContent.All must list every HelpTopic exactly once, in enum
        // order.
        Assert.Equal(Enum.GetValues<HelpTopic>(), HelpContent.All.Select(entry => entry.Topic));
        foreach (var entry in HelpContent.All)
        {
            var english = entry.In(UiLanguage.English);
            var persian = entry.In(UiLanguage.Persian);
            Assert.All(new[] { english.Title, english.Body, persian.Title, persian.Body }, text => Assert.False(string.IsNullOrWhiteSpace(text)));
            Assert.Equal(english.Bullets.Count, persian.Bullets.Count);
            Assert.Equal(english.Numbered, persian.Numbered);
            // The Persian title must contain a Persian letter. This catches English text left in
            // the Persian slot.
            Assert.Contains(persian.Title, TextCatalog.IsPersianLetter);
        }
    }

    [Fact]
    public void Marked_runs_of_help_text_render_left_to_right_and_plain_text_drops_the_marks()
    {
        var parts = HelpContent.Parts("با `Caps Lock` تایپ کنید");

        Assert.Equal([("با ", false), ("Caps Lock", true), (" تایپ کنید", false)], parts.Select(part => (part.Text, part.Ltr)));
        Assert.Equal("با Caps Lock تایپ کنید", HelpContent.Plain("با `Caps Lock` تایپ کنید"));
    }
}
