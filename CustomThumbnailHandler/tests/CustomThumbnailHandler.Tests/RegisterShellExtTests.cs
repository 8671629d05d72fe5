using System;
using Microsoft.Win32;
using Xunit;

namespace CustomThumbnailHandler.Tests
{
    public class RegisterShellExtTests
    {
        private static RegistryKey Open(RegistryHive hive, string path)
        {
            // On a 64-bit system the 64-bit view is read, which is the one a 64-bit shell uses,
            // even from a 32-bit test process.
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (var root = RegistryKey.OpenBaseKey(hive, view))
                return root.OpenSubKey(path);
        }

        /// <summary>
        /// This must match the CLSID the handler registers under.
        /// </summary>
        private const string Clsid = "{10A36ED9-E94D-CA28-7DAF-7212B133CBB6}";
        private const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

        [Fact]
        public void RegisterThenUnregister()
        {
            // This writes under HKCR and HKLM, so the test needs administrator rights.
            RegisterShellExt.RegisterComOnly();

            using (var inproc = Open(RegistryHive.ClassesRoot, @"CLSID\" + Clsid + @"\InprocServer32"))
            {
                Assert.NotNull(inproc);
                Assert.Equal(typeof(MyThumbnailHandler).FullName, inproc.GetValue("Class"));
                Assert.Equal(typeof(MyThumbnailHandler).Assembly.FullName, inproc.GetValue("Assembly"));
            }
            using (var approved = Open(RegistryHive.LocalMachine, Approved))
                Assert.NotNull(approved.GetValue(Clsid));

            RegisterShellExt.UnregisterComOnly();

            using (var clsid = Open(RegistryHive.ClassesRoot, @"CLSID\" + Clsid))
                Assert.Null(clsid);
            using (var approved = Open(RegistryHive.LocalMachine, Approved))
                Assert.Null(approved?.GetValue(Clsid));
        }
    }
}
