using System;

namespace BasicTool
{
    /// <summary>The front end's string lookup by key; the WPF front end's LocalizationService sets it to its
    /// resource dictionaries at start.</summary>
    public static class Localizer
    {
        public static Func<string, string> Provider;
    }
}
