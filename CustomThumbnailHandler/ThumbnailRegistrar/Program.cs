namespace CustomThumbnailHandler
{
    /// <summary>
    /// Run by MagicView as ShellExt\ThumbnailRegistrar.exe: /register installs and registers the
    /// thumbnail handler, /unregister removes it; any other argument changes nothing.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length == 0)
                return;
            if (args[0] == "/register")
                RegisterShellExt.RegisterComOnly();
            else if (args[0] == "/unregister")
                RegisterShellExt.UnregisterComOnly();
        }
    }
}
