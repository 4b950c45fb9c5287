using System.Windows;

// The custom controls (Helpers/CustomControls) take their default styles from Themes/Generic.xaml
// in this assembly; there are no theme-specific dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
