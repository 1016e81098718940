/*
 * Keeps two user settings in the current user's registry: a density scale and a scene length in
 * seconds. Both values are written as invariant-culture strings and read back with the same
 * culture. When the key is missing, Load returns the defaults.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace DinoSaver
{
    /// <summary>
    /// User settings, kept in the current user's registry under Software\Saver.
    /// </summary>
    internal class Settings
    {
        const string KEY = @"Software\Saver";
        public float DensityScale = 1f;
        /// <summary>
        /// Length of one scene; must stay above Choreo's 4.5 s cross-fade.
        /// </summary>
        public float SceneSeconds = 30f;

        public static Settings Load()
        {
            var s = new Settings();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KEY))
            {
                if (k == null) return s;
                // A value missing under an existing key falls back to its field default; a stored
                // string that is not a number makes Convert.ToSingle throw.
                s.DensityScale = Convert.ToSingle(k.GetValue("DensityScale", s.DensityScale), CultureInfo.InvariantCulture);
                s.SceneSeconds = Convert.ToSingle(k.GetValue("SceneSeconds", s.SceneSeconds), CultureInfo.InvariantCulture);
            }
            return s;
        }

        public void Save()
        {
            // CreateSubKey opens the key if it already exists, so a save overwrites both values in
            // place.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
            {
                k.SetValue("DensityScale", DensityScale.ToString(CultureInfo.InvariantCulture));
                k.SetValue("SceneSeconds", SceneSeconds.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
