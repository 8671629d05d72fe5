using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MagicView.Helpers
{
    /// <summary>
    /// Gives each running MagicView process its own WebView2 user data folder,
    /// %LocalAppData%\MagicView\WebView2\Slot{n}. A process owns slot n while it holds that folder's
    /// slot.lock open without sharing; the lock ends with the process, so the folder is reused by
    /// the next process that starts.
    /// </summary>
    public static class WebView2ProfileSlots
    {
        private static readonly string SlotsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicView", "WebView2");

        private static readonly Dictionary<string, Task<CoreWebView2Environment>> Environments = new(StringComparer.OrdinalIgnoreCase);

        public sealed class SlotHandle
        {
            public int SlotIndex { get; }
            public string UserDataFolder { get; }
            /// <summary>
            /// Kept open for the life of the process; it is what holds the slot.
            /// </summary>
            private readonly FileStream _lock;

            internal SlotHandle(int slotIndex, string userDataFolder, FileStream lockStream)
            {
                SlotIndex = slotIndex;
                UserDataFolder = userDataFolder;
                _lock = lockStream;
            }
        }

        /// <summary>
        /// Takes the lowest slot no other process holds.
        /// </summary>
        public static SlotHandle AcquireProcessSlot()
        {
            for (int index = 0; ; index++)
            {
                var folder = Path.Combine(SlotsRoot, $"Slot{index}");
                Directory.CreateDirectory(folder);
                try
                {
                    var lockStream = new FileStream(Path.Combine(folder, "slot.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return new SlotHandle(index, folder, lockStream);
                }
                catch (IOException)
                {
                    // Held by another process: try the next slot.
                }
            }
        }

        /// <summary>
        /// One environment per user data folder, shared by every WebView2 control of the process
        /// (WebView2 refuses a second, different environment on the same folder).
        /// </summary>
        public static Task<CoreWebView2Environment> GetOrCreateEnvironmentAsync(string userDataFolder)
        {
            lock (Environments)
            {
                if (!Environments.TryGetValue(userDataFolder, out var environment))
                {
                    environment = CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    Environments[userDataFolder] = environment;
                }
                return environment;
            }
        }
    }
}
