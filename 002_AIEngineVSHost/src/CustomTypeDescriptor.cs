/*
 * Builds property-grid descriptors for reflected properties of string, int, bool, enum or
 * ValueEditor type. CreateDescriptor filters by type, collects attributes through
 * AttributeReflector and reads a default value from the parent object when one is given.
 * ValueEditor properties become a ValueProperty wrapping the current editor, and the rest become a
 * ReflectedPropertyDescriptor that reads and writes the component's value through the
 * PropertyInfo.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using Dravidor.Core.Tools;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class CustomTypeDescriptor : ICustomTypeDescriptor
{
	private partial class ReflectedPropertyDescriptor : PropertyDescriptorBase
	{
		protected ReflectedPropertyDescriptor(CustomTypeDescriptor root, PropertyInfo info, object Target, string dispName, Attribute[] attributes, object DefaultValue)
			: base(root, Target, dispName, attributes)
		{
			_Info = info;
			defaultValue = DefaultValue;

			// An enum converter is kept only when it reports values; otherwise Converter falls
			// back to the base converter.
			if (info.PropertyType.IsEnum)
			{
				var converter = new EnumTypeConverter(info.PropertyType);
				if (converter.HasValues)
					EnumConverter = converter;
			}
		}

		public override TypeConverter Converter => EnumConverter ?? base.Converter;

		protected override object GetRawValue()
		{
			// The empty index array means only non-indexed properties are expected here.
			return _Info.GetValue(component, new object[0]);
		}

		/// <summary>
		/// A property with no setter is shown as read-only.
		/// </summary>
		public override bool IsReadOnly => !_Info.CanWrite;

		public override Type PropertyType => _Info.PropertyType;

		protected override void SetRawValue(object value)
		{
			_Info.SetValue(component, value, new object[0]);
		}

		public static PropertyDescriptorBase CreateDescriptor(CustomTypeDescriptor root, PropertyInfo property, object instance, object parent)
		{
			// Any other property type yields null, so callers must skip null results.
			if (property.PropertyType != typeof(string) && property.PropertyType != typeof(int) && property.PropertyType != typeof(bool) && !property.PropertyType.IsEnum
				&& !typeof(ValueEditor).IsAssignableFrom(property.PropertyType))
				return null;

			var reflector = AttributeReflector.Get(property);
			var attrs = reflector.GetAttributes(property);
			// The default is the same property read from the parent object, and it is null when
			// there is no parent.
			var defaultValue = parent == null ? null : property.GetValue(parent, new object[0]);
			// ValueEditor properties wrap the editor instance currently held by the property, and
			// the computed default value is not passed on.
			if (typeof(ValueEditor).IsAssignableFrom(property.PropertyType))
				return new ValueProperty(root, (ValueEditor)property.GetValue(instance, new object[0]), instance, property.Name, attrs.ToArray());

			return new ReflectedPropertyDescriptor(root, property, instance, property.Name, attrs.ToArray(), defaultValue);
		}
	}
}
