/*
 * Holds an environment variable name and value and converts them to and from one string in which a
 * fixed separator joins the two.
 */
using System;
using static aq;

namespace nCrunch.Core
{
	[Serializable]
	public class CustomEnvironmentVariable
	{
		private string _variableName;
		private string _value;

		public CustomEnvironmentVariable( string variableName, string value )
		{
			_variableName = variableName;
			_value = value;
		}

		/// <summary>
		/// Returns null when there is no separator. Only the first match splits, so the value may
		/// itself contain the separator. The value starts three characters after the match: a match
		/// at index 4 gives a four-character name and a value from index 7.
		/// </summary>
		public static CustomEnvironmentVariable FromString( string str )
		{
			int pos = str.IndexOf( nr( 336064120 ) );
			if( pos < 0 )
				return null;

			return new CustomEnvironmentVariable( str.Substring( 0, pos ), str.Substring( pos + 3 ) );
		}

		public string VariableName
		{
			get
			{ 
				return _variableName;
			}
		}

		public string Value
		{
			get
			{ 
				return _value;
			}
		}

		public override string ToString()
		{
			return VariableName + nr( 336064120 ) + Value;
		}
	}
}
