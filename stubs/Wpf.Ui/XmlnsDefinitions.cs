// Stand-in for the WPF-UI library (which the package registry does not serve).
using System.Windows.Markup;

// The app's XAML names the controls through WPF-UI's schema URI, so the stand-in answers to it.
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
