/*
 * Builds a new T from the query string by matching each public property name to a query key and
 * copying in only non-empty string values and integer-parsed int or enum values. Any exception
 * during parsing ends the whole call with default(T).
 */
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Http;
using System;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class RequestQueryExtension
    {
        public static T GetFromQueryString<T>(this IQueryCollection query) where T : new()
        {
            try
            {
                var result = new T();
                var propertyInfos = typeof(T).GetProperties();

                foreach (var item in propertyInfos)
                {
                    var val = query[item.Name].ToString() ?? string.Empty;
                    // A missing key yields an empty string, and the literal text "null" is treated
                    // the same, so either leaves the property at its constructor value.
                    if (!string.IsNullOrEmpty(val) && val != "null")
                    {
                        if (item.PropertyType == typeof(string))
                        {
                            item.SetValue(result, val);
                        }
                        else if (item.PropertyType == typeof(int) || item.PropertyType.IsEnum)
                        {
                            // For example, "?Page=3" sets Page to 3, while "Page=abc" throws here
                            // and drops every property already filled.
                            var intVal = int.Parse(val);
                            item.SetValue(result, intVal);
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                ExceptionHandler.GetExceptionMessage(ex, Language.English);
                // For a class T this is null, so callers get no partial object.
                return default;
            }
        }
    }
}
