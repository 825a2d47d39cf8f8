namespace TPMControlUtility.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The strongly typed resources of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("TPMControlUtility.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap banner
        {
            get { return (Bitmap)ResourceManager.GetObject("banner", Culture); }
        }

        internal static Bitmap config
        {
            get { return (Bitmap)ResourceManager.GetObject("config", Culture); }
        }

        internal static Bitmap network_activity
        {
            get { return (Bitmap)ResourceManager.GetObject("network_activity", Culture); }
        }

        internal static Bitmap network_disconnect
        {
            get { return (Bitmap)ResourceManager.GetObject("network_disconnect", Culture); }
        }
    }
}
