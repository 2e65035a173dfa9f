using System;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// A work item field or query choice: its value is the custom property's value, its allowed
    /// values the property's drop-down, restricted to them when Discrete.
    /// </summary>
    public class WorkItemField : ICustomPropertyItemProxy, IDiscreteValuesProvider
    {
        public WorkItemField()
        {
        }

        public string Name { get; set; }
        public object Value { get; set; }
        public Type Type { get; set; }
        public bool Readonly { get; set; }
        public bool Discrete { get; set; }
        public string[] Values { get; set; }
        public string Description { get; set; }

        #region ICustomPropertyItemProxy Members

        public object PropertyValue
        {
            get { return Value; }
            set { Value = value; }
        }

        #endregion

        #region IDiscreteValuesProvider Members

        public bool GetAllowOnly()
        {
            return Discrete;
        }

        public System.Collections.ICollection GetDiscreteValues()
        {
            return Values;
        }

        #endregion
    }
}
