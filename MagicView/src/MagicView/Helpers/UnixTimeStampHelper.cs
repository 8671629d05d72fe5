using System;

namespace MagicView.Helpers
{
    /// <summary>
    /// Unix time stamps of the current moment (UTC).
    /// </summary>
    public static class UnixTimeStampHelper
    {
        public static long GetUnixTimeSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static long GetUnixTimeMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
