// Stand-in for WPF-UI, written from the App's callers: the XAML namespace the App's windows use
// (xmlns:ui="http://schemas.lepo.co/wpfui/2022/xaml") and the theme style of ui:Button (Themes/Generic.xaml).
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
