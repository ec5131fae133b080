/*
 * Strips generic arity markers like "`1" from type names. Names without a backtick come back
 * unchanged, names containing a square bracket get a character scan, and the rest are parsed into
 * a GenericTypeNode tree whose BuildGenericName writes the result.
 */
namespace nCrunch.Reflection
{
	public static partial class SimplifiedGenericNameBuilder
	{
		public static string BuildSimplifiedGenericNameFromTypeName(string originalTypeName)
		{
			if (!originalTypeName.Contains("`"))
				return originalTypeName;

			if (originalTypeName.Contains("["))
				return BuildFallbackSimplifiedGenericName(originalTypeName);

			var buildHelper = new GenericTypeNode(originalTypeName.Replace("[[", "[").Replace("]]", "]"));

			var builder = new System.Text.StringBuilder(originalTypeName.Length);
			buildHelper.BuildGenericName(builder);

			return builder.ToString();
		}

		private static string BuildFallbackSimplifiedGenericName(string typeName)
		{
			var builder = new System.Text.StringBuilder(typeName.Length);
			var isGenericType = false;

			for (int charIndex = 0; charIndex < typeName.Length; charIndex++)
			{
				var character = typeName[charIndex];

				if (character == '`')
				{
					isGenericType = true;
				}
				else
				{
					// The flag stays set over the digits after a backtick and clears at the next
					// other character, which is kept, so "List`1[[System.Int32]]" becomes
					// "List[[System.Int32]]".
					if (isGenericType && !char.IsNumber(character))
						isGenericType = false;
				}

				if (!isGenericType)
					builder.Append(character);
			}

			return builder.ToString();
		}

		private partial struct GenericTypeNode
		{
			public string BaseName;
			public System.Collections.Generic.IList<GenericTypeNode> GenericArguments;

			/// <summary>
			/// Takes the base name before the first backtick or comma, then makes one child node
			/// per top-level bracket group; text outside brackets, such as arity digits, is
			/// dropped. For example, "A`1[B]" gives base "A" and one child "B".
			/// </summary>
			public GenericTypeNode(string typeName)
			{
				var brackets = 0;
				BaseName = null;
				GenericArguments = new System.Collections.Generic.List<GenericTypeNode>();

				var genericParametersBuilder = new System.Text.StringBuilder(typeName.Length);

				for (int charIndex = 0; charIndex < typeName.Length; charIndex++)
				{
					var character = typeName[charIndex];

					if (BaseName == null)
					{
						if (character == '`' || character == ',')
						{
							BaseName = typeName.Substring(0, charIndex);
							continue;
						}
					}

					if (BaseName != null)
					{
						if (character == '[')
						{
							brackets++;
							// Only the outermost bracket is stripped; inner ones stay in the
							// child's text for its own parse.
							if (brackets > 1)
								genericParametersBuilder.Append('[');
						}
						else if (character == ']')
						{
							brackets--;
							if (brackets > 0)
								genericParametersBuilder.Append(']');
						}
						else if (brackets >= 1)
						{
							genericParametersBuilder.Append(character);
						}

						if (brackets == 0 && genericParametersBuilder.Length > 0)
						{
							GenericArguments.Add(new GenericTypeNode(genericParametersBuilder.ToString()));
							genericParametersBuilder.Length = 0;
						}
					}
				}

				// Without a backtick or comma, the whole text is the base name.
				if (BaseName == null)
					BaseName = typeName;
			}

			public override string ToString()
			{
				var builder = new System.Text.StringBuilder();
				BuildGenericName(builder);
				return builder.ToString();
			}
		}
	}
}
