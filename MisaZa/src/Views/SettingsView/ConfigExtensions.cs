/*
 * Creates a new instance of T and copies each writable public property value from the source into
 * it, matching properties by name.
 */
using System;
using System.Linq;

namespace MisaZa.Views.SettingsView
{
    public static class ConfigExtensions
    {
        public static T GetCopy<T>(this T source)
        {
            T dest = Activator.CreateInstance <T>();

            foreach (var property in dest.GetType().GetProperties())
            {
                // Read-only properties are skipped, as are properties whose type name contains
                // EntitySet; those keep their defaults in the copy.
                if (!property.CanWrite || property.PropertyType.Name.Contains("EntitySet"))
                {
                    continue;
                }

                var value = source.GetType().GetProperty(property.Name).GetValue(source, null);
                property.SetValue(dest, value, null);
            }
            return dest;
        }
    }
}
