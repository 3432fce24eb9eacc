using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MythrilBrowser
{
    /// <summary>Writes a Gecko (Firefox) profile's user.js and chrome CSS from a Mythril theme.</summary>
    internal static class GeckoExporter
    {
        public static void ExportToDirectory(JsonElement theme, string dir)
        {
            var chromeDir = Path.Combine(dir, "chrome");
            Directory.CreateDirectory(chromeDir);

            var colors = Prop(theme, "colors");
            var background = Prop(theme, "background");
            var layout = Prop(theme, "layout");
            string accent = Str(colors, "accent") ?? "#7c5cff";
            string bg = Str(colors, "bg") ?? Str(colors, "background") ?? Str(background, "color") ?? "#16161d";
            string text = Str(colors, "text") ?? (IsDark(bg) ? "#ececf1" : "#1c1b22");
            string? image = Str(background, "type") == "image" ? Str(Prop(background, "image"), "src") : null;
            string? fontUrl = Str(layout, "customFontUrl");
            string? font = Str(layout, "fontFamily") ?? (string.IsNullOrEmpty(fontUrl) ? null : "MythrilCustom");

            // Firefox theme prefs: 0 dark, 1 light.
            int scheme = IsDark(bg) ? 0 : 1;
            AtomicStorage.WriteText(Path.Combine(dir, "user.js"), string.Join("\n",
                "user_pref(\"toolkit.legacyUserProfileCustomizations.stylesheets\", true);",
                $"user_pref(\"browser.theme.content-theme\", {scheme});",
                $"user_pref(\"browser.theme.toolbar-theme\", {scheme});",
                $"user_pref(\"layout.css.prefers-color-scheme.content-override\", {scheme});",
                "user_pref(\"browser.tabs.drawInTitlebar\", true);", ""));

            var fontFace = new StringBuilder();
            if (!string.IsNullOrEmpty(fontUrl))
                fontFace.Append($"@font-face {{ font-family: \"MythrilCustom\"; src: url({Quote(fontUrl)}); }}\n");
            string fontRule = font is null ? "" : $" font-family: {font} !important;";
            string bgRule = string.IsNullOrEmpty(image) ? $"background: {bg} !important;" : $"background: {bg} url({Quote(image)}) center/cover no-repeat !important;";

            AtomicStorage.WriteText(Path.Combine(chromeDir, "userChrome.css"), fontFace +
                $":root {{ --toolbar-bgcolor: {bg} !important; --toolbar-color: {text} !important; --tab-selected-bgcolor: {accent} !important; --lwt-accent-color: {bg} !important; --lwt-text-color: {text} !important; }}\n" +
                $"#navigator-toolbox {{ {bgRule} color: {text} !important;{fontRule} }}\n" +
                $".tab-background[selected] {{ background: {accent} !important; }}\n" +
                $"#urlbar-background {{ background: {bg} !important; border-color: {accent} !important; }}\n");
            AtomicStorage.WriteText(Path.Combine(chromeDir, "userContent.css"), fontFace +
                "@-moz-document url(\"about:newtab\"), url(\"about:home\"), url(\"about:blank\") {\n" +
                $"  body {{ {bgRule} color: {text} !important;{fontRule} }}\n" +
                $"  a {{ color: {accent} !important; }}\n}}\n" +
                $":root {{ accent-color: {accent}; }}\n");
        }

        private static JsonElement Prop(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) ? v : default;

        private static string? Str(JsonElement el, string name) =>
            JsonSafe.Str(el, name) is { Length: > 0 } s ? s : null;

        private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "") + "\"";

        /// <summary>A #rgb or #rrggbb colour with luminance under half is dark; anything else counts as dark.</summary>
        private static bool IsDark(string color)
        {
            var hex = color.Trim().TrimStart('#');
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) return true;
            double lum = 0.299 * (rgb >> 16 & 255) + 0.587 * (rgb >> 8 & 255) + 0.114 * (rgb & 255);
            return lum < 128;
        }
    }
}
