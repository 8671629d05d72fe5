/*
 * Keeps the application settings in memory and mirrors them to the BasisConfig section of an ini
 * file through IniFileHelper. Values are read when the service is built and again on Reload, and
 * each update writes every key before replacing Current and raising SettingsChanged.
 */
using System;
using System.Text.Json;
using MagicView.Helpers;

namespace MagicView.Services
{
    public class SettingsService
    {
        private readonly IniFileHelper _ini;
        private const string SectionBasisConfig = "BasisConfig";

        public AppSettings Current { get; private set; }

        public event EventHandler SettingsChanged;

        public SettingsService()
        {
            _ini = new IniFileHelper();
            Current = LoadAllSettings();
        }

        private AppSettings LoadAllSettings()
        {
            // The ini keys differ from some property names ("IsAutoRotate", "IsCtrl"), and missing
            // values fall back to the defaults given here, such as a CacheSize of 4.
            var settings = new AppSettings
            {
                Basis = new BasisConfig
                {
                    AutoRotate = _ini.ReadBool(SectionBasisConfig, "IsAutoRotate", false),
                    LoadOriginal = _ini.ReadBool(SectionBasisConfig, "LoadOriginal", true),
                    LoadRawOriginal = _ini.ReadBool(SectionBasisConfig, "LoadRawOriginal", true),
                    CacheSize = _ini.ReadInt(SectionBasisConfig, "CacheSize", 4),
                    Ctrl = _ini.ReadBool(SectionBasisConfig, "IsCtrl", false),
                }
            };
            return settings;
        }

        public void Reload()
        {
            Current = LoadAllSettings();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Update(AppSettings newSettings)
        {
            if (newSettings == null) throw new ArgumentNullException(nameof(newSettings));

            var b = newSettings.Basis;
            
            _ini.WriteValue(SectionBasisConfig, "IsAutoRotate", b.AutoRotate);
            _ini.WriteValue(SectionBasisConfig, "LoadOriginal", b.LoadOriginal);
            _ini.WriteValue(SectionBasisConfig, "LoadRawOriginal", b.LoadRawOriginal);
            _ini.WriteValue(SectionBasisConfig, "CacheSize", b.CacheSize);
            _ini.WriteValue(SectionBasisConfig, "IsCtrl", b.Ctrl);

            // Current becomes the caller's object itself, so later edits to it show up in Current
            // without being written.
            Current = newSettings;

            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateBasisConfig(BasisConfig newBasis)
        {
            if (newBasis == null) throw new ArgumentNullException(nameof(newBasis));
            // Only Basis is replaced on the existing Current object, so its other parts carry
            // over.
            var s = Current ?? new AppSettings();
            s.Basis = newBasis;
            Update(s);
        }
    }
}
