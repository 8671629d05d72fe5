using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using MagicView.Helpers;

namespace MagicView.Services
{
    /// <summary>
    /// Asks the update server, whose address is [Version] UpdateServer in the INI file, for the
    /// latest version: GET {UpdateServer}/version?versionCode=..&amp;versionName=.. answers JSON
    /// {"version": 2, "updateUrl": "https://..."}. With no address, no server or a bad answer the
    /// result has Version 0 and an empty UpdateUrl.
    /// </summary>
    public class Version
    {
        private static readonly HttpClient Client = new();

        public async Task<VersionInfo> OnlineVersionCode(int versionCode, string versionName)
        {
            var server = new IniFileHelper().ReadString("Version", "UpdateServer", string.Empty);
            if (string.IsNullOrWhiteSpace(server))
                return new VersionInfo();
            try
            {
                var url = $"{server.TrimEnd('/')}/version?versionCode={versionCode}&versionName={Uri.EscapeDataString(versionName)}";
                var info = await Client.GetFromJsonAsync<VersionInfo>(url);
                return new VersionInfo { Version = info?.Version ?? 0, UpdateUrl = info?.UpdateUrl ?? string.Empty };
            }
            catch (Exception)
            {
                return new VersionInfo();
            }
        }
    }

    public class VersionInfo
    {
        public int Version { get; set; }
        public string UpdateUrl { get; set; } = string.Empty;
    }
}
