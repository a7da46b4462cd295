using System.Collections.Generic;

namespace ForeverLauncher
{
    /// <summary>One feed record; a value in the current language is preferred over the plain one.</summary>
    public sealed class FeedEntry
    {
        private readonly Dictionary<string, object> d;
        public FeedEntry(Dictionary<string, object> d) { this.d = d ?? new Dictionary<string, object>(); }
        public string Get(string key)
        {
            object v;
            string lang = key + "_" + Localization.Lang;
            // The localized value is used only when non-empty, while the plain value is returned
            // even if empty. With Lang "de", {"title_de": "", "title": "News"} gives "News".
            if ((!d.TryGetValue(lang, out v) || v == null || v.ToString().Length == 0) && (!d.TryGetValue(key, out v) || v == null)) return null;
            return v.ToString();
        }
    }
}
