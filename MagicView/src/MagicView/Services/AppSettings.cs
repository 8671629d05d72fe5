/*
 * Plain settings holders with no logic: AppSettings starts with a fresh BasisConfig so Basis is
 * non-null by default, and WindowSettings keeps Left, Right, Top and Bottom as strings.
 */
namespace MagicView.Services
{
    public class AppSettings
    {
        public BasisConfig Basis { get; set; } = new BasisConfig();
    }

    public class BasisConfig
    {
        public bool AutoRotate { get; set; }
        public bool Ctrl { get; set; }
        public bool LoadOriginal { get; set; }
        public bool LoadRawOriginal { get; set; }
        public int CacheSize { get; set; }
    }

    public class WindowSettings
    {
        public string Left { get; set; }
        public string Right { get; set; }
        public string Top { get; set; }
        public string Bottom { get; set; }
    }
}
