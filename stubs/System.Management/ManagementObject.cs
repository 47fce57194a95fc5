// Stand-in for Windows' WMI service: a row of a query's result and its properties.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
        public bool IsArray => Value is Array;
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(List<PropertyData> properties)
        {
            Properties = properties;
        }

        public List<PropertyData> Properties { get; }

        public object this[string propertyName]
        {
            get
            {
                PropertyData property = Find(propertyName);
                // This stub throws InvalidOperationException for an unknown property, where
                // System.Management throws ManagementException.
                if (property == null)
                    throw new InvalidOperationException("Not found");
                return property.Value;
            }
        }

        /// <summary>The property of that name, case-insensitive, or null.</summary>
        internal PropertyData Find(string name)
        {
            return Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties) { }
    }
}
