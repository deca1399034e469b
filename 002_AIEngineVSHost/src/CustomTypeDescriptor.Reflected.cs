using System;
using System.ComponentModel;
using System.Reflection;

public partial class CustomTypeDescriptor
{
	private partial class ReflectedPropertyDescriptor
	{
		readonly PropertyInfo _Info;
		readonly object defaultValue;
		readonly TypeConverter EnumConverter;

		/// <summary>
		/// The default is the value of a freshly constructed instance; equal values are not shown as modified.
		/// </summary>
		protected override bool IsDefaultRaw(object value)
		{
			return Equals(value, defaultValue);
		}

		/// <summary>
		/// Resetting is possible only when a fresh instance supplied the default; the default then
		/// goes through SetValue, so it waits for Apply like any other edit.
		/// </summary>
		public override bool CanResetValue(object component)
		{
			return owner._defaultInstance != null && !IsReadOnly;
		}

		public override void ResetValue(object component)
		{
			SetValue(component, defaultValue);
		}
	}
}
