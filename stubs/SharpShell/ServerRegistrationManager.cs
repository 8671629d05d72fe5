// Stand-in for SharpShell's server registration (the library is not served by NuGet), written
// from its caller RegisterShellExt. It does the work for real through Microsoft.Win32.Registry:
// install/uninstall write/remove the COM class registration of the server's type, register/unregister
// write/remove its shell-extension approval. Under Mono the registry is Mono's own store.
using System;
using Microsoft.Win32;

namespace SharpShell.ServerRegistration
{
    /// <summary>
    /// Which registry view a server is registered in.
    /// </summary>
    public enum RegistrationType
    {
        OS32Bit,
        OS64Bit
    }

    public static class ServerRegistrationManager
    {
        private const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

        /// <summary>
        /// Writes CLSID\{guid} with the class name, and InprocServer32 with the type and assembly
        /// the host loads through mscoree; codeBase adds the assembly's location.
        /// </summary>
        public static void InstallServer(object server, RegistrationType registrationType, bool codeBase)
        {
            var type = server.GetType();
            using (var root = OpenBaseKey(RegistryHive.ClassesRoot, registrationType))
            using (var clsid = root.CreateSubKey(ClassKey(type)))
            using (var inproc = clsid.CreateSubKey("InprocServer32"))
            {
                clsid.SetValue(null, type.FullName);
                inproc.SetValue(null, "mscoree.dll");
                inproc.SetValue("ThreadingModel", "Both");
                inproc.SetValue("Class", type.FullName);
                inproc.SetValue("Assembly", type.Assembly.FullName);
                inproc.SetValue("RuntimeVersion", type.Assembly.ImageRuntimeVersion);
                if (codeBase)
                    inproc.SetValue("CodeBase", type.Assembly.CodeBase);
            }
        }

        /// <summary>
        /// Approves the server as a shell extension, under its Guid with the class name.
        /// </summary>
        public static void RegisterServer(object server, RegistrationType registrationType)
        {
            var type = server.GetType();
            using (var root = OpenBaseKey(RegistryHive.LocalMachine, registrationType))
            using (var approved = root.CreateSubKey(ApprovedKey))
                approved.SetValue(ClassId(type), type.FullName);
        }

        /// <summary>
        /// Removes what RegisterServer wrote.
        /// </summary>
        public static void UnregisterServer(object server, RegistrationType registrationType)
        {
            using (var root = OpenBaseKey(RegistryHive.LocalMachine, registrationType))
            using (var approved = root.OpenSubKey(ApprovedKey, true))
                approved?.DeleteValue(ClassId(server.GetType()), false);
        }

        /// <summary>
        /// Removes what InstallServer wrote.
        /// </summary>
        public static void UninstallServer(object server, RegistrationType registrationType)
        {
            using (var root = OpenBaseKey(RegistryHive.ClassesRoot, registrationType))
                root.DeleteSubKeyTree(ClassKey(server.GetType()), false);
        }

        // Upper case in braces, as Windows writes a CLSID.
        private static string ClassId(Type type) => type.GUID.ToString("B").ToUpperInvariant();

        private static string ClassKey(Type type) => @"CLSID\" + ClassId(type);

        private static RegistryKey OpenBaseKey(RegistryHive hive, RegistrationType registrationType)
        {
            return RegistryKey.OpenBaseKey(hive,
                registrationType == RegistrationType.OS64Bit ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
