/*
 * Loads the tray icon from the embedded icon resource and creates a new Icon on every access.
 */
using System.Drawing;

namespace NortaTo.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The tray icon.
        /// </summary>
        internal static Icon icon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("NortaTo.Properties.icon.ico")); }
        }
    }
}
