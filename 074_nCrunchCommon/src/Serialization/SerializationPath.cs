/*
 * Stores, for each discovered type, the type it was reached from, so error messages can trace a
 * chain back to a root type. AddType overwrites any earlier origin.
 */
using System;
using System.Collections.Generic;
using System.Text;
using nCrunch.Common.Containers;

namespace nCrunch.Common.Serialization;

public class SerializationPath
{
	private readonly Dictionary<Type, Type> _originByType = new Dictionary<Type, Type>();

	public void AddType(Type type, Type origin)
	{
		_originByType[type] = origin;
	}

	public string GetPathDescription(Type type)
	{
		var path = new StringBuilder();
		path.AppendLine();

		Type target = type;
		// The walk stops at a type with no recorded origin, which is a root.
		while (target != null)
		{
			path.AppendLine(target.FullName);
			target = _originByType.TryGet(target);
		}

		return path.ToString();
	}
}
