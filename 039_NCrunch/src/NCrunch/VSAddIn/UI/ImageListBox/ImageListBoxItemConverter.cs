/*
 * Lets a designer serialize an ImageListBoxItem as a call to its (string, int) constructor,
 * passing the item's Text and ImageIndex. Every other conversion is handled by the
 * expandable-object converter.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Reflection;

namespace nCrunch.VSAddIn.UI.ImageListBox
{
	public class ImageListBoxItemConverter : ExpandableObjectConverter
	{
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(InstanceDescriptor))
				return true;

			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof (InstanceDescriptor))
			{
				var constructor = typeof(ImageListBoxItem).GetConstructor(new[] {typeof (string), typeof (int)});
				var item = (ImageListBoxItem) value;
				// The final true marks the descriptor as complete, so the constructor arguments
				// alone rebuild the item and no property assignments follow.
				return new InstanceDescriptor(constructor, new object[] { item.Text, item.ImageIndex }, true);
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
