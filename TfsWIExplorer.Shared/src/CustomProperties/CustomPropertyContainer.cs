using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace TfsWIExplorer.Shared.CustomProperties
{
    /// <summary>
    /// An object whose properties, as a property grid sees them, are the items added to it. Each
    /// item's value is read and written through its ICustomPropertyItemProxy; a proxy that is also an
    /// IDiscreteValuesProvider offers its values as a drop-down.
    /// </summary>
    public class CustomPropertyContainer : ICustomTypeDescriptor
    {
        /// <summary>
        /// Built from null, the collection starts empty and is not read-only, so Add can extend it.
        /// </summary>
        private readonly PropertyDescriptorCollection _properties = new PropertyDescriptorCollection(null);

        public CustomPropertyContainer()
        {
        }

        /// <summary>
        /// A null type shows as string. Names are not checked, so adding the same name twice gives
        /// two entries.
        /// </summary>
        public void Add(string name, string description, Type type, bool readOnly, ICustomPropertyItemProxy proxy)
        {
            _properties.Add(new CustomPropertyDescriptor(name, description, type ?? typeof(string), readOnly, proxy));
        }

        #region ICustomTypeDescriptor Members

        /// <summary>
        /// The attribute filter is ignored: every added item is returned, whatever attributes the
        /// grid asks for.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return _properties; }
        public PropertyDescriptorCollection GetProperties() { return _properties; }
        /// <summary>
        /// Descriptors get this container as their component. They never use it, because each value
        /// lives in its proxy.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd) { return this; }
        /// <summary>
        /// Passing true stops TypeDescriptor from calling back into this ICustomTypeDescriptor,
        /// which would recurse without end.
        /// </summary>
        public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
        public string GetClassName() { return TypeDescriptor.GetClassName(this, true); }
        public string GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
        public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
        public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
        public PropertyDescriptor GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }
        public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
        public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
        public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }

        #endregion

        private class CustomPropertyDescriptor : PropertyDescriptor
        {
            private readonly Type _type;
            private readonly bool _readOnly;
            private readonly ICustomPropertyItemProxy _proxy;

            /// <summary>
            /// A null description becomes an empty one.
            /// </summary>
            public CustomPropertyDescriptor(string name, string description, Type type, bool readOnly, ICustomPropertyItemProxy proxy)
                : base(name, new Attribute[] { new DescriptionAttribute(description ?? "") })
            {
                _type = type;
                _readOnly = readOnly;
                _proxy = proxy;
            }

            public override Type ComponentType { get { return typeof(CustomPropertyContainer); } }
            public override bool IsReadOnly { get { return _readOnly; } }
            public override Type PropertyType { get { return _type; } }

            public override TypeConverter Converter
            {
                get
                {
                    // A proxy that offers no values, or only null, keeps the plain converter, so
                    // the grid shows no drop-down. A new converter is built on each access.
                    IDiscreteValuesProvider provider = _proxy as IDiscreteValuesProvider;
                    if (null == provider || null == provider.GetDiscreteValues() || 0 == provider.GetDiscreteValues().Count)
                        return base.Converter;
                    return new DiscreteValuesConverter(base.Converter, provider);
                }
            }

            public override object GetValue(object component) { return _proxy.PropertyValue; }
            /// <summary>
            /// The change is raised after the proxy holds the new value, so listeners that read it
            /// back see that value.
            /// </summary>
            public override void SetValue(object component, object value) { _proxy.PropertyValue = value; OnValueChanged(component, EventArgs.Empty); }
            /// <summary>
            /// Values cannot be reset. Because ShouldSerializeValue is false, the grid never shows
            /// them in bold as changed.
            /// </summary>
            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) { return false; }
        }

        /// <summary>
        /// The property type's own converter, with the provider's values as standard values.
        /// </summary>
        private class DiscreteValuesConverter : TypeConverter
        {
            private readonly TypeConverter _inner;
            private readonly IDiscreteValuesProvider _provider;

            public DiscreteValuesConverter(TypeConverter inner, IDiscreteValuesProvider provider)
            {
                _inner = inner;
                _provider = provider;
            }

            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) { return _inner.CanConvertFrom(context, sourceType); }
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) { return _inner.CanConvertTo(context, destinationType); }
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) { return _inner.ConvertFrom(context, culture, value); }
            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) { return _inner.ConvertTo(context, culture, value, destinationType); }
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
            /// <summary>
            /// When true, the drop-down is the only way to set the value and free text is refused.
            /// </summary>
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return _provider.GetAllowOnly(); }

            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                List<object> values = new List<object>();
                // String values go through the property type's converter with the invariant
                // culture, so they match that type. For an int property, "3" becomes 3. Other
                // values are used as given.
                foreach (object value in _provider.GetDiscreteValues())
                    values.Add(value is string ? _inner.ConvertFromInvariantString((string)value) : value);
                return new StandardValuesCollection(values);
            }
        }
    }
}
