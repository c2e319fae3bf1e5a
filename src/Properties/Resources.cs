/*
 * Exposes the toolbar bitmaps. Each is loaded once, from an embedded PNG, when the class is first
 * used, so every read of a property returns the same instance.
 */
using System.Drawing;

namespace EVMEMEX.ModulyModbus.Konfigurator.Properties
{
    /// <summary>The toolbar images, embedded from Resources/*.png (blank placeholders).</summary>
    public static class Resources
    {
        public static Bitmap online { get; } = Load("online");
        public static Bitmap offline { get; } = Load("offline");
        public static Bitmap reload { get; } = Load("reload");
        public static Bitmap uparrow { get; } = Load("uparrow");
        public static Bitmap uparrow_inactive { get; } = Load("uparrow_inactive");
        public static Bitmap downarrow_inactive { get; } = Load("downarrow_inactive");

        /// <summary>
        /// The resource name is the fixed namespace prefix, the image name and ".png". The tests
        /// compare these images with Assert.Same, which works only because each property holds one
        /// bitmap.
        /// </summary>
        static Bitmap Load(string name) => new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("EVMEMEX.ModulyModbus.Konfigurator.Resources." + name + ".png"));
    }
}
