/*
 * Builds the translation settings page and holds static tables of settings tabs, typing modes, app
 * groups, priorities and word-form options, each pairing a value with its UiKey text.
 * TranslationPage lays out three parts: a top section, a swappable slot that holds either the
 * Azure connection section or the on-device model section, chosen by the Provider setting, and the
 * translated-text options. Control callbacks start their async save methods with a discard, so
 * they are not awaited. LocalTranslationPage keeps its cancel button in _modelDownloadCancel.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SmartInput.App.Services;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Windows.Layouts;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Views;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    private static readonly UiKey[] CategoryNames =
    [UiKey.CategoryGeneral, UiKey.CategoryTechnical, UiKey.CategoryName, UiKey.CategoryAcronym, UiKey.CategoryCommand, UiKey.CategoryCurrency];

    /// <summary>
    /// Paired by index with SettingsTabNames. Both hold five entries in the same order, so
    /// "general" goes with TabGeneral, and a new tab needs an entry at the same place in both
    /// arrays.
    /// </summary>
    internal static readonly string[] SettingsTabs = ["general", "typing", "translation", "fonts", "shortcuts"];
    private static readonly UiKey[] SettingsTabNames = [UiKey.TabGeneral, UiKey.TabTyping, UiKey.TabTranslation, UiKey.TabFonts, UiKey.TabShortcuts];
    /// <summary>
    /// Each entry links a typing mode to its title and description keys. The modes are split into a
    /// primary group and an other group.
    /// </summary>
    private static readonly (TypingMode Mode, UiKey Title, UiKey Description)[] PrimaryModes =
    [
        (TypingMode.Automatic, UiKey.ModeAutomaticCorrection, UiKey.ModeAutomaticCorrectionDescription),
        (TypingMode.Manual, UiKey.ModePersianTypingDirect, UiKey.ModePersianTypingDirectDescription)
    ];
    private static readonly (TypingMode Mode, UiKey Title, UiKey Description)[] OtherModes =
    [
        (TypingMode.CapsLockSwitch, UiKey.ModeCapsLockSwitch, UiKey.ModeCapsLockSwitchDescription),
        (TypingMode.ShiftSwitch, UiKey.ModeShiftSwitch, UiKey.ModeShiftSwitchDescription)
    ];
    /// <summary>
    /// Links each English-only application group to the key of its heading.
    /// </summary>
    private static readonly (EnglishOnlyPlaceGroup Group, UiKey Title)[] ApplicationGroups =
    [
        (EnglishOnlyPlaceGroup.Terminal, UiKey.EnglishOnlyTerminals),
        (EnglishOnlyPlaceGroup.Launcher, UiKey.EnglishOnlyLaunchers),
        (EnglishOnlyPlaceGroup.DatabaseTool, UiKey.EnglishOnlyDatabaseTools),
        (EnglishOnlyPlaceGroup.RemoteDesktop, UiKey.EnglishOnlyRemoteDesktops),
        (EnglishOnlyPlaceGroup.PasswordManager, UiKey.EnglishOnlyPasswordManagers)
    ];
    /// <summary>
    /// PriorityValues and PriorityLabels are paired by index, and the same holds for
    /// WordFormValues and WordFormLabels. An entry added to one array needs a matching entry at
    /// the same place in the other.
    /// </summary>
    private static readonly AmbiguousInputPriority[] PriorityValues =
    [
        AmbiguousInputPriority.Normal,
        AmbiguousInputPriority.Contextual,
        AmbiguousInputPriority.Persian,
        AmbiguousInputPriority.English
    ];
    /// <summary>
    /// The Persian and English priorities take the language-name keys as their titles and have
    /// their own description keys.
    /// </summary>
    private static readonly (UiKey Title, UiKey Description)[] PriorityLabels =
    [
        (UiKey.PriorityNormal, UiKey.PriorityNormalDescription),
        (UiKey.PriorityContextual, UiKey.PriorityContextualDescription),
        (UiKey.LanguagePersian, UiKey.PriorityPersianDescription),
        (UiKey.LanguageEnglish, UiKey.PriorityEnglishDescription)
    ];
    private static readonly WordFormRecognition[] WordFormValues =
    [
        WordFormRecognition.Full,
        WordFormRecognition.Essential,
        WordFormRecognition.Off
    ];
    /// <summary>
    /// Essential is labelled with the enclitics keys, and Off uses the general Off key.
    /// </summary>
    private static readonly (UiKey Title, UiKey Description)[] WordFormLabels =
    [
        (UiKey.WordFormsFull, UiKey.WordFormsFullDescription),
        (UiKey.WordFormsEnclitics, UiKey.WordFormsEncliticsDescription),
        (UiKey.Off, UiKey.WordFormsOffDescription)
    ];

    private UIElement TranslationPage()
    {
        // Holds the provider-specific section so its content can be replaced without rebuilding
        // the rest of the page. Stretch alignment makes that section fill the full width.
        Microsoft.UI.Xaml.Controls.ContentControl providerContent =
            new Microsoft.UI.Xaml.Controls.ContentControl { HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
        // Read once and used for the starting values of the controls. ShowProvider reads
        // Session.Settings again instead of using this local.
        TranslationSettings settings = Session.Settings.Translation;

        // Index 0 is the on-device model and 1 is Azure. A Provider of "azure" selects 1, and any
        // other value, including null, selects 0. The chosen index is handed to
        // ApplyTranslationProviderAsync in the same order.
        ComboBox provider = Ui.Choice(
            UiText.Get(UiKey.TranslationService),
            [UiText.Get(UiKey.OnDeviceModel), "Microsoft Azure Translator"],
            settings.Provider == "azure" ? 1 : 0,
            index => _ = ApplyTranslationProviderAsync(index));
        // The display names and the FindIndex search come from the same catalog list, so a combo
        // index is also a catalog index. FindIndex gives -1 when no code matches the saved
        // TargetLanguage.
        IReadOnlyList<TranslationLanguage> targets = TranslationLanguageCatalog.Targets;
        ComboBox targetLanguage = Ui.Choice(
            UiText.Get(UiKey.TargetLanguage),
            targets.Select(x => x.DisplayName),
            targets.ToList().FindIndex(x => x.Code == settings.TargetLanguage),
            index => _ = SaveTranslationTargetAsync(index));
        ToolTipService.SetToolTip(targetLanguage, Ui.Tip(UiText.Get(UiKey.TranslationTargetTip)));

        // Each call builds a new Azure or on-device section from the current Provider value and
        // puts it into providerContent.
        void ShowProvider()
        {
            providerContent.Content = Session.Settings.Translation.Provider == "azure" ? AzurePage() : LocalTranslationPage();
        }
        ShowProvider();
        // Each option toggle passes false first, then its own value in its own argument position,
        // and default for the positions before it. For example, the clipboard toggle passes its
        // value fourth.
        return Ui.Page(
            Ui.Section(UiText.Get(UiKey.TabTranslation), HelpButton(HelpTopic.Translation),
                Ui.Toggle(UiText.Get(UiKey.EnableTranslationShortcut), settings.Enabled, value => _ = EnableTranslationAsync(value)),
                Ui.Pair(provider, targetLanguage),
                Ui.Rich(UiKey.TranslationShortcutsNote, true,
                    Session.Settings.Hotkeys.TranslateSelectedText,
                    Session.Settings.Hotkeys.TranslateClipboard)),
            providerContent,
            Ui.Section(UiText.Get(UiKey.TranslatedText),
                Ui.Pair(Ui.Toggle(UiText.Get(UiKey.MatchParagraphDirection), settings.UpdateParagraphDirection, value => _ = SaveTranslationOptionsAsync(false, value)),
                    Ui.Toggle(UiText.Get(UiKey.AllowUndoTranslation), settings.UndoWithUndoShortcut, value => _ = SaveTranslationOptionsAsync(false, default, value))),
                Ui.Toggle(UiText.Get(UiKey.AllowClipboardFallback), settings.AllowClipboardFallback, value => _ = SaveTranslationOptionsAsync(false, default, default, value), UiText.Get(UiKey.AllowClipboardFallbackTip))));
    }

    /// <summary>
    /// All three buttons share one status InfoBar. The save and test lambdas capture the key and
    /// region controls, so they read whatever is typed at click time. The region box starts with
    /// the saved AzureRegion.
    /// </summary>
    private UIElement AzurePage()
    {
        PasswordBox key = Ui.Secret(UiText.Get(UiKey.ApiKey), UiText.Get(UiKey.AzureApiKey));
        TextBox region = Ui.Input(UiText.Get(UiKey.ResourceRegion), Session.Settings.Translation.AzureRegion);
        // The stored-key or no-key message is chosen once, when the page is built, from
        // HasCloudCredential.
        InfoBar status = Ui.Localize(new InfoBar { IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Informational, Message = UiText.Get(Session.Translation.HasCloudCredential() ? UiKey.KeyStoredSecurely : UiKey.NoApiKeySaved) }, strong: false);
        Microsoft.UI.Xaml.Controls.Button save = Ui.Button(UiText.Get(UiKey.SaveConnection), () => SaveCloudAsync(key, region, status), true, Microsoft.UI.Xaml.Controls.Symbol.Save);
        Microsoft.UI.Xaml.Controls.Button test = Ui.Button(UiText.Get(UiKey.TestConnection), () => TestCloudAsync(key, region, status));
        Microsoft.UI.Xaml.Controls.Button remove = Ui.Button(UiText.Get(UiKey.RemoveSavedKey), () => RemoveCloudAsync(status));
        return Ui.Section(UiText.Get(UiKey.AzureConnection),
            Ui.Button(UiText.Get(UiKey.SetupHelp), ShowAzureHelpAsync, false, Microsoft.UI.Xaml.Controls.Symbol.Help, Ui.Persian),
            Ui.Pair(key, region), Ui.Text(UiKey.AzureSendsOnlySelected, true), status, Ui.Actions(save, test),
            remove);
    }

    /// <summary>
    /// The Rich calls fill the localized step texts with literal portal labels and example region
    /// values. The two link entries open the setup docs and the Azure portal.
    /// </summary>
    internal async Task ShowAzureHelpAsync() => await Dialog(UiText.Get(UiKey.AzureSetupTitle), Ui.Stack(
        Ui.Text(UiKey.AzureSetupStep1, false),
        Ui.Rich(UiKey.AzureSetupStep2, false, "Keys and Endpoint", "Key 1", "Key 2"),
        Ui.Rich(UiKey.AzureSetupStep3, false, "Location", "australiaeast", "global"),
        Ui.Text(UiKey.AzureSetupStep4, false),
        Ui.Text(UiKey.AzureSetupCosts, true),
        Ui.Link(UiText.Get(UiKey.TranslatorSetupDocs), "https://learn.microsoft.com/azure/ai-services/translator/how-to/create-translator-resource", false),
        Ui.Link(UiText.Get(UiKey.OpenAzurePortal), "https://portal.azure.com/", false)), null, UiText.Get(UiKey.Close));

    private UIElement LocalTranslationPage()
    {
        InfoBar status = Ui.Localize(new InfoBar { IsClosable = false }, strong: false);
        // The range is 0 to 100, so a percentage can be assigned to it directly. The bar stays
        // collapsed until the download code shows it.
        ProgressBar progress = new() { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        // The names and the FindIndex search come from the same Models list, so a combo index is
        // also a model index. FindIndex gives -1 when the saved ModelAlias is not in the catalog.
        ComboBox model = Ui.Choice(
            UiText.Get(UiKey.OnDeviceModel),
            TranslationModelCatalog.Models.Select(x => x.ToString()),
            TranslationModelCatalog.Models.ToList().FindIndex(x => x.Alias == Session.Settings.Translation.ModelAlias),
            index => _ = CacheModelSelectionAsync(index));
        // Receives the model combo, status and progress controls, so it reads the current
        // selection and reports into this page's own controls.
        Microsoft.UI.Xaml.Controls.Button download = Ui.Button(UiText.Get(UiKey.DownloadModel), () => DownloadModelAsync(model, status, progress), true, Microsoft.UI.Xaml.Controls.Symbol.Download);
        // Hidden at first. Each build of this page replaces _modelDownloadCancel, so the field
        // always points to the button of the page built most recently.
        Microsoft.UI.Xaml.Controls.Button cancel = Ui.Button(UiText.Get(UiKey.CancelDownload), CancelModelDownloadAsync);
        cancel.Visibility = Visibility.Collapsed;
        _modelDownloadCancel = cancel;
        ToolTipService.SetToolTip(cancel, Ui.Tip(UiText.Get(UiKey.CancelDownloadTip)));
        ToggleSwitch warmUp = Ui.Toggle(UiText.Get(UiKey.WarmUpLocalModel), Session.Settings.Translation.WarmUpLocalModel, value => _ = WarmUpLocalModelAsync(value), UiText.Get(UiKey.WarmUpLocalModelTip));
        return Ui.Section(UiText.Get(UiKey.OnDeviceTranslation),
            model,
            Ui.Text(UiKey.FirstDownloadNeedsInternet, true),
            progress,
            status,
            Ui.Actions(Ui.Button(UiText.Get(UiKey.CheckModel), () => RefreshModelAsync(model, status, progress)),
                download, cancel),
            warmUp,
            Ui.Text(UiKey.WarmUpLocalModelNote, true));
    }

    /// <summary>
    /// Checks the Down flag of the key state as seen by the calling thread. The result is true only
    /// while the key is held.
    /// </summary>
    internal static bool IsKeyDown(global::Windows.System.VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
}
