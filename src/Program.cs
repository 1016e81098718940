using System;
using System.Windows.Forms;

namespace DinoSaver
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try { Win.SetProcessDpiAwarenessContext(-4); }   // per-monitor v2
            catch (EntryPointNotFoundException) { Win.SetProcessDPIAware(); }
            char mode = Parse(args, out nint hwnd);
            Settings st = Settings.Load();
            Application.EnableVisualStyles();
            if (mode == 'c') new SettingsForm(st).ShowDialog();
            else Application.Run(new SaverForm(st, hwnd));   // /s has no window: full screen
        }

        /// <summary>
        /// Reads the screensaver arguments, case-insensitive: "/s"; "/p hwnd" or "/p:hwnd"; "/c",
        /// "/c:hwnd" or none. Returns 's', 'p' or 'c', with the window handle where one is given.
        /// </summary>
        public static char Parse(string[] args, out nint hwnd)
        {
            hwnd = 0;
            if (args.Length == 0) return 'c';
            string a = args[0].ToLowerInvariant();
            string h = a.Length > 3 && a[2] == ':' ? a.Substring(3) : args.Length > 1 ? args[1] : null;
            if (h != null) hwnd = (nint)long.Parse(h);
            return a.StartsWith("/s") ? 's' : a.StartsWith("/p") ? 'p' : 'c';
        }
    }
}
