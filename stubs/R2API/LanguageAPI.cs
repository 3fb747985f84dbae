// Stand-in for R2API's LanguageAPI (not R2API itself): language overlays. While an overlay stands,
// Language.GetString of its token returns its text, through a hook on GetString.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        private static readonly List<LanguageOverlay> overlays = new List<LanguageOverlay>();
        private static Hook getStringHook;

        public static LanguageOverlay AddOverlay(string key, string value)
        {
            var overlay = new LanguageOverlay(key, value);
            overlays.Add(overlay);
            getStringHook = getStringHook ?? new Hook(typeof(Language).GetMethod(nameof(Language.GetString), new[] { typeof(string) }),
                typeof(LanguageAPI).GetMethod(nameof(GetString), BindingFlags.NonPublic | BindingFlags.Static));
            return overlay;
        }

        /// <summary>The newest overlay of a token wins.</summary>
        private static string GetString(Func<string, string> orig, string token) =>
            overlays.LastOrDefault(o => o.key == token)?.value ?? orig(token);

        public sealed class LanguageOverlay
        {
            internal readonly string key;
            internal readonly string value;

            internal LanguageOverlay(string key, string value)
            {
                this.key = key;
                this.value = value;
            }

            public void Remove() => overlays.Remove(this);
        }
    }
}
