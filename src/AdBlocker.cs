using System.Text;
using System.Text.Json;

namespace MythrilBrowser
{
    internal static class AdBlocker
    {
        /// <summary>
        /// A script that puts one &lt;style id="mythril-site-theme"&gt; into the page built from the
        /// arguments, or with enabled false removes it. Each value reaches the script as a JSON
        /// string literal, so quotes in it cannot break out.
        /// </summary>
        public static string BuildSiteThemeScript(bool enabled, string? accent, string? bg, string? text, string? wallpaperDataUrl, double dim, string? fontStack, string? css)
        {
            const string remove = "var old=document.getElementById('mythril-site-theme');if(old)old.remove();";
            if (!enabled) return "(function(){" + remove + "})();";

            static string J(string? v) => JsonSerializer.Serialize(v ?? "");
            var sb = new StringBuilder("(function(){" + remove + "var c='';");
            if (accent != null)
                sb.Append($"c+='a,button{{color:'+{J(accent)}+' !important}}:root{{accent-color:'+{J(accent)}+'}}';");
            if (bg != null)
                sb.Append($"c+='html,body{{background-color:'+{J(bg)}+' !important}}';");
            if (text != null)
                sb.Append($"c+='body{{color:'+{J(text)}+' !important}}';");
            if (wallpaperDataUrl != null)
            {
                // The dark overlay is a gradient layered over the image.
                var shade = $"rgba(0,0,0,{Math.Clamp(dim, 0, 1).ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                sb.Append($"c+='body{{background:linear-gradient({shade},{shade}),url('+JSON.stringify({J(wallpaperDataUrl)})+') center/cover fixed no-repeat !important}}';");
            }
            if (fontStack != null)
                sb.Append($"c+='body,body *{{font-family:'+{J(fontStack)}+' !important}}';");
            if (css != null)
                sb.Append($"c+={J(css)};");
            sb.Append("var s=document.createElement('style');s.id='mythril-site-theme';s.textContent=c;" +
                "(document.head||document.documentElement).appendChild(s);})();");
            return sb.ToString();
        }
    }
}
