namespace DalvaNiaWPF.Localization
{
    using System;
    using System.Globalization;
    using System.Windows;
    using BasicTool;
    using DalvaNia.Core.Services;

    /// <summary>
    /// Wires the WPF resource dictionaries into the UI so <c>Localizer["key"]</c> lookups
    /// in <c>BasicFunction</c> resolve to the active language.
    /// </summary>
    public static class LocalizationService
    {
        public static string Current { get; private set; } = LangEn;

        public const string LangEn = "en";
        public const string LangZh = "zh";

        /// <summary>
        /// Merge the correct resource dictionary and register the lookup provider.
        /// Call once at <c>Application.Startup</c>, BEFORE any window loads.
        /// </summary>
        public static void Initialize()
        {
            Current = ResolveLanguage();

            Uri src = new Uri(
                Current == LangZh ? "/Resources/Strings.zh.xaml" : "/Resources/Strings.en.xaml",
                UriKind.Relative);

            ResourceDictionary dict = new ResourceDictionary { Source = src };
            Application.Current.Resources.MergedDictionaries.Add(dict);

            // Both BasicFunction (BasicTool namespace) and the DalvaNia.Core resources (CoreLocalizer)
            // read from this provider.
            Localizer.Provider = Get;
            CoreLocalizer.Provider = Get;
        }

        /// <summary>
        /// Priority: explicit Settings selection → OS default if zh (Simplified or Traditional) → English.
        /// </summary>
        static string ResolveLanguage()
        {
            // Only explicit English/Chinese selections are honoured. Any other stored value
            // falls through to OS-culture detection.
            string configured = ConfigInfo.GetConfigValue("language");
            if (string.Equals(configured, LangEn, StringComparison.OrdinalIgnoreCase)) return LangEn;
            if (string.Equals(configured, LangZh, StringComparison.OrdinalIgnoreCase)) return LangZh;

            string osLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return osLang == LangZh ? LangZh : LangEn;
        }

        /// <summary>
        /// Looks up a string resource by key. Returns the key itself on miss so missing keys
        /// surface visibly during development rather than rendering as a blank label.
        /// </summary>
        public static string Get(string key)
        {
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        public static string Format(string key, params object[] args)
        {
            return string.Format(Get(key), args);
        }
    }
}
