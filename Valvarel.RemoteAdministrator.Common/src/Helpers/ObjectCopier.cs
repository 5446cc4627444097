using System;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.Helpers;

/// <summary>
/// Copies by matching property name; a destination property is set only when its type can hold the
/// source property's type, otherwise it is left unchanged.
/// </summary>
public static class ObjectCopier
{
	public static void CopyProperties(object source, object destination)
	{
		if (source == null || destination == null)
		{
			throw new Exception("Source or/and Destination Objects are null");
		}
		Type type = destination.GetType();
		Type type2 = source.GetType();
		PropertyInfo[] properties = type2.GetProperties();
		foreach (PropertyInfo propertyInfo in properties)
		{
			if (!propertyInfo.CanRead)
			{
				continue;
			}
			PropertyInfo property = type.GetProperty(propertyInfo.Name);
			if (property == null || !property.CanWrite)
			{
				continue;
			}
			// Properties whose setter is private are skipped, so only setters callable from
			// outside are written.
			if (property.GetSetMethod(nonPublic: true) != null && property.GetSetMethod(nonPublic: true).IsPrivate)
			{
				continue;
			}
			// Static destination properties are never written, because they would change shared
			// state rather than the destination object.
			if ((property.GetSetMethod().Attributes & MethodAttributes.Static) == 0)
			{
				if (property.PropertyType.IsAssignableFrom(propertyInfo.PropertyType))
				{
					property.SetValue(destination, propertyInfo.GetValue(source, null), null);
				}
			}
		}
	}
}
