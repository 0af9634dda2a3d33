using System.Drawing;
using System.IO;
using System.Reflection;

namespace CyveVo.Properties
{
    /// The embedded art in src/Resources (blank placeholders: the real art is missing).
    internal static class Resources
    {
        internal static Icon dorneza
        {
            get { return new Icon(Open("dorneza.ico")); }
        }

        internal static Image logo
        {
            get { return Image.FromStream(Open("logo.png")); }
        }

        private static Stream Open(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("CyveVo.Resources." + name);
        }
    }
}
