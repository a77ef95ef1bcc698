/*
 * Exposes a list of name/value rows as the properties of an object through ICustomTypeDescriptor,
 * so a property grid shows them. Add appends a read-only descriptor with an optional category and
 * description, drops null or empty-string values, and returns the bag so calls can be chained. A
 * bag can be the value of a row in another bag; ExpandableObjectConverter makes it expandable, and
 * ToString supplies its collapsed text. Events, editors and default members are reported as empty
 * or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Read-only bag of name/value properties, shown as an expandable object in
    /// the Properties window, with the categories they are shown under.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    internal sealed class PropertyBag : ICustomTypeDescriptor
    {
        private readonly string _componentName;
        private readonly string _className;
        /// <summary>
        /// Rows are kept in the order they were added, and that order is passed to the grid.
        /// </summary>
        private readonly List<PropertyDescriptor> _properties = new List<PropertyDescriptor>();

        public PropertyBag(string componentName, string className = null)
        {
            _componentName = componentName;
            _className = className;
        }

        public PropertyBag Add(string category, string name, object value, string description = null)
        {
            // Skipping null here means ValueDescriptor.PropertyType never calls GetType on null.
            // Skipping empty strings hides rows that have no value.
            if (value == null || (value is string text && text.Length == 0))
            {
                return this;
            }

            // Every row is marked read-only, so the grid doesn't offer editing.
            List<Attribute> attributes = new List<Attribute> { ReadOnlyAttribute.Yes };
            // A row without a category falls into the grid's default category, which is how the
            // rows of the nested maps are added.
            if (category != null)
            {
                attributes.Add(new CategoryAttribute(category));
            }

            if (description != null)
            {
                attributes.Add(new DescriptionAttribute(description));
            }

            // Duplicate names are not checked, so adding the same name twice gives two rows.
            _properties.Add(new ValueDescriptor(name, value, attributes.ToArray()));

            return this;
        }

        /// <summary>
        /// This is the text shown for a nested bag in its parent row, for example "3 regions".
        /// </summary>
        public override string ToString() => _componentName;

        #region ICustomTypeDescriptor

        public AttributeCollection GetAttributes() => TypeDescriptor.GetAttributes(this, true);

        public string GetClassName() => _className;

        public string GetComponentName() => _componentName;

        public TypeConverter GetConverter() => new ExpandableObjectConverter();

        public EventDescriptor GetDefaultEvent() => null;

        public PropertyDescriptor GetDefaultProperty() => null;

        public object GetEditor(Type editorBaseType) => null;

        public EventDescriptorCollection GetEvents() => EventDescriptorCollection.Empty;

        public EventDescriptorCollection GetEvents(Attribute[] attributes) => EventDescriptorCollection.Empty;

        /// <summary>
        /// The collection is built from a snapshot of the list, so rows added later don't appear in
        /// a collection that was already returned.
        /// </summary>
        public PropertyDescriptorCollection GetProperties() =>
            new PropertyDescriptorCollection(_properties.ToArray(), readOnly: true);

        /// <summary>
        /// Attribute filters are ignored, so every row is returned whatever filter the grid asks
        /// for.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes) => GetProperties();

        /// <summary>
        /// The bag owns every descriptor, so it is the component that GetValue receives.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd) => this;

        #endregion

        /// <summary>
        /// Read-only property generated on the fly from a value and its attributes.
        /// </summary>
        private sealed class ValueDescriptor : PropertyDescriptor
        {
            private readonly object _value;

            public ValueDescriptor(string name, object value, Attribute[] attributes)
                : base(name, attributes)
            {
                _value = value;
            }

            public override Type ComponentType => typeof(PropertyBag);

            public override bool IsReadOnly => true;

            /// <summary>
            /// The type is taken from the stored value at run time. The value can't be null,
            /// because PropertyBag.Add drops null values.
            /// </summary>
            public override Type PropertyType => _value.GetType();

            public override bool CanResetValue(object component) => false;

            public override object GetValue(object component) => _value;

            /// <summary>
            /// Doing nothing keeps the row read-only, together with CanResetValue returning false.
            /// </summary>
            public override void ResetValue(object component)
            {
            }

            /// <summary>
            /// Writes are ignored, so the stored value stays as it was added.
            /// </summary>
            public override void SetValue(object component, object value)
            {
            }

            public override bool ShouldSerializeValue(object component) => false;
        }
    }
}
