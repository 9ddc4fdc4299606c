using System.Drawing;
using System.IO;

namespace Alledex.Orion.CE.Properties
{
    /// <summary>The plug-in's art, embedded from this folder: Logo.png and ieIcon.ico (blank placeholders).</summary>
    internal static class Resources
    {
        /// <summary>
        /// The resource name is this namespace plus the file name, e.g.
        /// Alledex.Orion.CE.Properties.Logo.png. It gives null when nothing by that name is
        /// embedded.
        /// </summary>
        private static Stream Open(string name) => typeof(Resources).Assembly.GetManifestResourceStream(typeof(Resources).Namespace + "." + name);

        /// <summary>
        /// Each read builds a new Bitmap from a fresh stream.
        /// </summary>
        internal static Bitmap Logo => new Bitmap(Open("Logo.png"));

        internal static Icon ieIcon => new Icon(Open("ieIcon.ico"));
    }
}
