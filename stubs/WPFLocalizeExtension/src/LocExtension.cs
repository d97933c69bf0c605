// Stand-in for WPFLocalizeExtension's LocExtension: looks up "Assembly:Dictionary:Key" in the named assembly's
// embedded resources (the Dictionary.resources set), in the given culture or LocalizeDictionary's culture.
// In XAML, {lex:Loc Assembly:Dictionary:Key} gives the text once, when the markup is loaded.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Data;
using System.Windows.Markup;
using WPFLocalizeExtension.Engine;

namespace WPFLocalizeExtension.Extensions
{
    public class LocExtension : MarkupExtension
    {
        public LocExtension() { }

        public LocExtension(string key) { Key = key; }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        /// <summary>The text of Key, or Key itself where there is none.</summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => GetLocalizedValue<string>(Key) ?? Key;

        private static readonly ConcurrentDictionary<string, ResourceManager> managers = new ConcurrentDictionary<string, ResourceManager>();

        public static T GetLocalizedValue<T>(string key) => GetLocalizedValue<T>(key, (CultureInfo)null);

        public static T GetLocalizedValue<T>(string key, CultureInfo targetCulture)
            => Resolve<T>(key, targetCulture ?? LocalizeDictionary.Instance.Culture, null, null);

        public static T GetLocalizedValue<T>(string key, IValueConverter converter, object converterParameter)
            => Resolve<T>(key, LocalizeDictionary.Instance.Culture, converter, converterParameter);

        private static T Resolve<T>(string key, CultureInfo culture, IValueConverter converter, object converterParameter)
        {
            var parts = (key ?? string.Empty).Split(':');
            if (parts.Length != 3)
            {
                return default(T);
            }

            var cacheKey = parts[0] + ":" + parts[1];
            if (!managers.TryGetValue(cacheKey, out var manager))
            {
                // Only found resource sets are kept, so a lookup before the assembly can be loaded
                // is retried next time.
                manager = FindManager(parts[0], parts[1]);
                if (manager != null) managers[cacheKey] = manager;
            }
            var value = manager?.GetObject(parts[2], culture);
            if (converter != null)
            {
                value = converter.Convert(value, typeof(T), converterParameter, culture);
            }

            return value is T t ? t : default(T);
        }

        private static ResourceManager FindManager(string assemblyName, string dictionary)
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
            if (assembly == null)
            {
                try
                {
                    assembly = Assembly.Load(new AssemblyName(assemblyName));
                }
                catch (Exception)
                {
                    return null;
                }
            }

            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + dictionary + ".resources", StringComparison.Ordinal) || n == dictionary + ".resources");
            // Keys are found whatever their case, as the app's lookups expect ("Cast" for the CAST entry).
            return resourceName == null ? null : new ResourceManager(resourceName.Substring(0, resourceName.Length - ".resources".Length), assembly) { IgnoreCase = true };
        }
    }
}
