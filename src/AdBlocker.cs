using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MythrilBrowser
{
    /// <summary>
    /// Adblock-style filter rules: "||host^" blocks a host and its subdomains, any other rule blocks
    /// URLs holding its pieces in order ("*" and "^" split pieces, "|" anchors and "$options" are
    /// dropped), and "@@" makes either kind an exception, which wins. Comments ("!", "[Adblock ...]")
    /// and element-hiding rules ("##") are skipped, and so are rules limited to some sites
    /// ("$...domain=", as the site a request belongs to is not known here) and rules whose pattern
    /// is nothing but a scheme ("|https://"), which would block everywhere.
    /// </summary>
    internal sealed class AdBlocker
    {
        private readonly HashSet<string> _hosts = new(StringComparer.OrdinalIgnoreCase), _allowHosts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string[]> _parts = new(), _allowParts = new();

        /// <summary>The rules kept, as the list wrote them.</summary>
        public List<string> Rules { get; } = new();

        public AdBlocker(IEnumerable<string> lines)
        {
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '!' || line[0] == '[' || Regex.IsMatch(line, "#[@?$]?#")) continue;
                bool allow = line.StartsWith("@@");
                var rule = (allow ? line[2..] : line).Split('$')[0];
                if (Regex.IsMatch(line, @"\$.*\bdomain=") || Regex.IsMatch(rule, @"^\|*[a-z]+://$", RegexOptions.IgnoreCase)) continue;
                var host = Regex.Match(rule, @"^\|\|([\w.-]+)\^?$");
                if (host.Success) (allow ? _allowHosts : _hosts).Add(host.Groups[1].Value);
                else
                {
                    var parts = rule.Trim('|').Split(new[] { '*', '^' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    (allow ? _allowParts : _parts).Add(parts);
                }
                Rules.Add(line);
            }
        }

        public bool IsBlocked(string url)
        {
            var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";
            return !Matches(_allowHosts, _allowParts, host, url) && Matches(_hosts, _parts, host, url);
        }

        private static bool Matches(HashSet<string> hosts, List<string[]> parts, string host, string url)
        {
            for (var h = host; h.Length > 0; h = h.IndexOf('.') is var dot and >= 0 ? h[(dot + 1)..] : "")
                if (hosts.Contains(h)) return true;
            return parts.Any(pieces =>
            {
                int at = 0;
                foreach (var piece in pieces)
                {
                    at = url.IndexOf(piece, at, StringComparison.OrdinalIgnoreCase);
                    if (at < 0) return false;
                    at += piece.Length;
                }
                return true;
            });
        }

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
