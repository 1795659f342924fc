/*
 * Replaces the ResourceManager of the two resource classes named in OverrideResourceManagers with
 * one that looks each name up first in a compiled .resources file in the Resources folder beside
 * the program, then falls back to the manager the class had. The swap is done by writing the
 * class's static resourceMan field, so only lookups made after OverrideResourceManagers has run
 * see the file's texts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;

namespace DorbeVex.Common
{
    /// <summary>
    /// Lets a build replace texts: a compiled resources file named after a resource class (for
    /// example "DorbeVex.Common.Resources.resources") in the Resources folder beside the program
    /// answers first for the names it holds.
    /// </summary>
    public static class ResourceOverrider
    {
        public static void OverrideResourceManagers()
        {
            Override(typeof(Resources));
            Override(typeof(DorbeVex.Client.Library.Strings));
        }

        private static void Override(Type resources)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", resources.FullName + ".resources");
            var field = resources.GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);
            // Reading the ResourceManager property makes the resource class create its own manager
            // if it has none yet, so that manager is kept as the fallback rather than being lost
            // when the field is overwritten.
            var original = (ResourceManager)resources.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
            // Checking for OverridingResourceManager keeps a second call from wrapping the
            // wrapper; with no file or no such field nothing changes.
            if (File.Exists(file) && field != null && !(original is OverridingResourceManager))
                field.SetValue(null, new OverridingResourceManager(new ResourceSet(file), original));
        }

        private sealed class OverridingResourceManager : ResourceManager
        {
            private readonly ResourceSet overrides;
            private readonly ResourceManager original;

            public OverridingResourceManager(ResourceSet overrides, ResourceManager original)
            {
                this.overrides = overrides;
                this.original = original;
            }

            public override string GetString(string name, CultureInfo culture)
            {
                // The file's texts serve every culture, since culture is not passed to them; a
                // name missing from the file gives null and falls through to the original manager
                // for the culture asked.
                return overrides.GetString(name) ?? original.GetString(name, culture);
            }
        }
    }
}
