using Microsoft.Win32;

namespace MardiGrasSaver
{
    /// <summary>
    /// The saver's settings, kept per user under HKCU\Software\BonsTempsSaver (setup's uninstall
    /// removes that key). A new instance holds the defaults.
    /// </summary>
    class Settings
    {
        const string Key = @"Software\BonsTempsSaver";
        // Spacing factor per density index: Sparse spreads items out, Dense packs them.
        static readonly float[] SCALES = { 1.3f, 1f, .8f };

        public int Density = 1;          // 0 Sparse, 1 Normal, 2 Dense
        public int SceneSeconds = 20;
        public bool Hdr = true;
        public int PeakNits = 2000;

        public float DensityScale { get { return SCALES[Density]; } }

        public static Settings Load()
        {
            Settings s = new Settings();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
            {
                if (k == null) return s;
                s.Density = (int)k.GetValue("Density", s.Density);
                s.SceneSeconds = (int)k.GetValue("SceneSeconds", s.SceneSeconds);
                s.Hdr = (int)k.GetValue("Hdr", s.Hdr ? 1 : 0) != 0;
                s.PeakNits = (int)k.GetValue("PeakNits", s.PeakNits);
            }
            return s;
        }

        public void Save()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("Density", Density, RegistryValueKind.DWord);
                k.SetValue("SceneSeconds", SceneSeconds, RegistryValueKind.DWord);
                k.SetValue("Hdr", Hdr ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("PeakNits", PeakNits, RegistryValueKind.DWord);
            }
        }
    }
}
