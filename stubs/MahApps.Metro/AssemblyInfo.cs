// Stand-in for MahApps.Metro (not served on NuGet here): only the members this app calls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
