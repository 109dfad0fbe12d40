using System.Drawing;

namespace EducateMeCommon.Properties
{
    /// <summary>
    /// The library's images, embedded in the assembly.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The icon put on every localised form (a blank placeholder).
        /// </summary>
        internal static Icon edume
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("EducateMeCommon.Resources.edume.ico")); }
        }
    }
}
