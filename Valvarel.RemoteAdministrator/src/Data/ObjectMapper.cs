/*
 * Copies public property values from one object onto another by property name, using reflection on
 * the runtime types rather than the generic parameters.
 */
using System;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.Data
{
    public static class ObjectMapper
    {
        public static void Map<TSource, TTarget>(TSource source, TTarget target)
        {
            var sourceType = source.GetType().GetTypeInfo();
            var targetType = target.GetType().GetTypeInfo();
            foreach (var targetProperty in targetType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Read-only target properties are skipped. A same-named source property with no
                // getter, or a value of a type the target cannot take, makes GetValue or SetValue
                // throw.
                if (!targetProperty.CanWrite)
                    continue;

                var sourceProperty = sourceType.GetProperty(targetProperty.Name, BindingFlags.Public | BindingFlags.Instance);
                
                if (sourceProperty == null)
                    continue;
                
                var value = sourceProperty.GetValue(source);
                targetProperty.SetValue(target, value);
            }
        }

        public static T Map<T>(this Object source) where T : new()
        {
            // Needs a parameterless constructor; a null source throws at GetType in Map.
            var target = new T();
            Map(source, target);
            return target;
        }
    }
}
