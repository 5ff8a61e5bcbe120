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
        public static T GetCopy<T>(this T S)
        {
            T dest = Activator.CreateInstance <T>();

            foreach (var fieldInfo in dest.GetType().GetProperties())
            {
                // Read-only properties are skipped, as are properties whose type name contains
                // EntitySet; those keep their defaults in the copy.
                if (!fieldInfo.CanWrite || fieldInfo.PropertyType.Name.Contains("EntitySet"))
                {
                    continue;
                }

                var value = S.GetType().GetProperty(fieldInfo.Name).GetValue(S, null);
                fieldInfo.SetValue(dest, value, null);
            }
            return dest;
        }
    }
}
