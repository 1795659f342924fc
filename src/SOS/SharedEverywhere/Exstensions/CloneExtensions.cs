using System;
using System.Linq;
using System.Reflection;

namespace SOS.SharedEverywhere.Exstensions
{
    public static class CloneExtensions
    {
        /// <summary>
        /// A new T with each of its settable properties copied from the source's readable property
        /// of the same name, where the value fits.
        /// </summary>
        public static T CloneData<T>(this object src) where T : new()
        {
            return src.CloneData<T>(p => false, (p, value) => value);
        }

        /// <summary>
        /// As CloneData, leaving out the target properties skip picks and passing each value
        /// through convert (given the target property) before it is set.
        /// </summary>
        public static T CloneData<T>(this object src, Func<PropertyInfo, bool> skip, Func<PropertyInfo, object, object> convert) where T : new()
        {
            var target = new T();
            if (src == null)
                return target;
            var sources = src.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name)
                .ToDictionary(g => g.Key, g => g.First());
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                PropertyInfo source;
                if (!property.CanWrite || !sources.TryGetValue(property.Name, out source) || skip(property))
                    continue;
                var value = convert(property, source.GetValue(src, null));
                if (value == null ? !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null
                    : property.PropertyType.IsInstanceOfType(value))
                    property.SetValue(target, value, null);
            }
            return target;
        }
    }
}
