using System;
using System.Globalization;
using Microsoft.Win32;

namespace HarvestSaver
{
    /// <summary>
    /// The user's choices, kept under the current user's key that setup removes on uninstall.
    /// </summary>
    internal class Settings
    {
        public const string Key = @"Software\HarvestGatheringSaver";
        /// <summary>Spacing scale: above 1 spreads figures out, so fewer and larger ones show.</summary>
        public float DensityScale = 1f;
        /// <summary>Seconds per scene; must exceed Choreo's 4.5 s cross-fade.</summary>
        public float SceneSeconds = 30f;

        /// <summary>Defaults stand for any value that is absent or unreadable.</summary>
        public static Settings Load()
        {
            var st = new Settings();
            using (var k = Registry.CurrentUser.OpenSubKey(Key))
            {
                if (k == null) return st;
                st.DensityScale = Read(k, "DensityScale", st.DensityScale);
                st.SceneSeconds = Read(k, "SceneSeconds", st.SceneSeconds);
            }
            return st;
        }
        private static float Read(RegistryKey k, string name, float def)
        {
            float v;
            return float.TryParse(k.GetValue(name) as string, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        public void Save()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("DensityScale", DensityScale.ToString(CultureInfo.InvariantCulture));
                k.SetValue("SceneSeconds", SceneSeconds.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
