using System.Diagnostics;

namespace MythrilBrowser
{
    /// <summary>Writes a line per event to a log file in the data folder and to the debug output.</summary>
    internal static class MythrilLog
    {
        private static readonly object Gate = new();
        private static string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mythril", "mythril.log");

        public static void Error(string category, string message, Exception? ex = null) => Write("ERROR", category, message, ex);

        public static void Warn(string category, string message, Exception? ex = null) => Write("WARN", category, message, ex);

        private static void Write(string level, string category, string message, Exception? ex)
        {
            string line = $"{DateTime.UtcNow:O} {level} [{category}] {message}{(ex == null ? "" : " :: " + ex)}";
            Debug.WriteLine(line);
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
            }
            catch
            {
                //ignored
            }
        }
    }

    /// <summary>
    /// Writes a file through a temporary file beside it, so a crash never leaves a half-written
    /// file; the previous version is kept as path + ".bak".
    /// </summary>
    internal static class AtomicStorage
    {
        public static void WriteText(string path, string text) => WriteBytes(path, new System.Text.UTF8Encoding(false).GetBytes(text));

        public static void WriteBytes(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path))
            {
                File.Copy(path, path + ".bak", true);
                File.Delete(path);
            }
            File.Move(temp, path);
        }
    }
}

namespace MythrilBrowser
{
    using System.Runtime.InteropServices;
    using System.Text.Json;

    /// <summary>Reads a web message field without throwing on a missing or mistyped value.</summary>
    internal static class JsonSafe
    {
        public static string Str(JsonElement el, string name, string fallback = "") =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

        public static int Int(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? (int)Math.Round(v.GetDouble()) : 0;

        public static bool Bool(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>Win32 calls for the borderless window.</summary>
    internal static class NativeWin32
    {
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 0x2;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Lets the user move the window by dragging the page's title area.</summary>
        public static void DragWindow(IntPtr handle)
        {
            ReleaseCapture();
            SendMessage(handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        }
    }
}
