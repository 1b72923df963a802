using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace SmartInput.WinUI;

/// <summary>
/// What the XAML compiler would have made of App.xaml: the application's resources (the WinUI
/// control resources, then the fonts and styles <see cref="Views.Ui"/> looks up by key) and the
/// XAML type information, forwarded to the WinUI controls' own provider.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    // Styles are based on the control resources' own, so they follow the theme.
    private const string AppResources = """
<ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <FontFamily x:Key="CocoChromeFont">Cocogoose Pro, Segoe UI Variable Text, Segoe UI</FontFamily>
  <FontFamily x:Key="CocoPersianFont">Shabnam, Segoe UI</FontFamily>
  <FontFamily x:Key="CocoPersianStrongFont">Shabnam Bold, Shabnam, Segoe UI</FontFamily>
  <Style x:Key="CocoBody" TargetType="TextBlock" BasedOn="{StaticResource BodyTextBlockStyle}">
    <Setter Property="TextWrapping" Value="Wrap"/>
  </Style>
  <Style x:Key="CocoSecondary" TargetType="TextBlock" BasedOn="{StaticResource BodyTextBlockStyle}">
    <Setter Property="TextWrapping" Value="Wrap"/>
    <Setter Property="Foreground" Value="{ThemeResource TextFillColorSecondaryBrush}"/>
  </Style>
  <Style x:Key="CocoPageTitle" TargetType="TextBlock" BasedOn="{StaticResource TitleTextBlockStyle}">
    <Setter Property="Margin" Value="0,0,0,16"/>
  </Style>
  <Style x:Key="CocoButton" TargetType="Button" BasedOn="{StaticResource DefaultButtonStyle}">
    <Setter Property="MinHeight" Value="32"/>
  </Style>
  <Style x:Key="CocoAccentButton" TargetType="Button" BasedOn="{StaticResource AccentButtonStyle}">
    <Setter Property="MinHeight" Value="32"/>
  </Style>
  <Style x:Key="CocoInput" TargetType="TextBox" BasedOn="{StaticResource DefaultTextBoxStyle}">
    <Setter Property="MinHeight" Value="40"/>
  </Style>
  <Style x:Key="CocoCombo" TargetType="ComboBox" BasedOn="{StaticResource DefaultComboBoxStyle}">
    <Setter Property="MinWidth" Value="240"/>
  </Style>
</ResourceDictionary>
""";

    private bool _contentLoaded;
    private XamlControlsXamlMetaDataProvider? _provider;
    private XamlControlsXamlMetaDataProvider Provider => _provider ??= new XamlControlsXamlMetaDataProvider();

    private void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(AppResources));
    }

    public IXamlType GetXamlType(Type type) => Provider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => Provider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => Provider.GetXmlnsDefinitions();
}
