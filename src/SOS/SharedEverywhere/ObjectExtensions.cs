using System.Linq;

namespace SOS.SharedEverywhere
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The object's type and public properties with their values, for logs.
        /// </summary>
        public static string DumpProperties(this object value)
        {
            if (value == null)
                return "null";
            var properties = value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0)
                .Select(p => p.Name + " = " + (p.GetValue(value, null) ?? "null"));
            return value.GetType().Name + " { " + string.Join(", ", properties) + " }";
        }
    }
}
