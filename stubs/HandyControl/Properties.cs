// Stand-in for the HandyControl library: the XAML namespace the project's views use.
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
