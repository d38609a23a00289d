// Stand-in for the SharpVectors library, which no registry here serves: only the SvgViewbox
// element that CustomDialog.xaml names, as a plain Viewbox that draws no SVG.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors")]

namespace SharpVectors
{
    public class SvgViewbox : Viewbox
    {
    }
}
