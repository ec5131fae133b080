/*
 * Describes one serialized field: the reflected field, its contract name, and whether
 * CacheForSerialization or CacheContentsForSerialization is applied directly to it.
 * ContractFieldType is null until SerializationContract links it after assigning ids.
 */
using System;
using System.Linq;
using System.Reflection;

namespace nCrunch.Common.Serialization
{
	public class SerializationContractField
	{
		public Type PhysicalFieldType;
		public SerializationContractType ContractFieldType;
		public string FieldName;
		public FieldInfo PhysicalField;
		public bool CacheInstances;
		public bool CacheCollectionContents;

		public SerializationContractField(FieldInfo physicalField, string fieldName)
		{
			PhysicalFieldType = physicalField.FieldType;
			PhysicalField = physicalField;
			FieldName = fieldName;
			CacheInstances = physicalField.GetCustomAttributes(typeof(CacheForSerializationAttribute), false).Any();
			CacheCollectionContents = physicalField.GetCustomAttributes(typeof(CacheContentsForSerializationAttribute), false).Any();
		}

		public override string ToString()
		{
			return $"[SerializationContractField: {FieldName} ({PhysicalFieldType.FullName})]";
		}
	}
}
