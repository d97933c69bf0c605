using System.Windows;

// The default styles of the controls that set DefaultStyleKey to their own type are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
