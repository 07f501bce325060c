// Stands in for Prism.Wpf: the XAML namespace of Prism and the one type of Prism.Interactivity (the code only
// imports that namespace).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]

namespace Prism.Interactivity
{
    /// <summary>Marks the Prism.Interactivity namespace; the stand-in offers no interaction triggers.</summary>
    public static class InteractivityNamespace
    {
    }
}
