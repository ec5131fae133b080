/*
 * Gives each function a byte offset equal to the summed code sizes of the functions before it,
 * ordered by stored offset, and looks offsets up by metadata token. For example, sizes 10, no body
 * and 5 give offsets 0, 10 and 10; an unknown token throws.
 */
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
	internal class FunctionOffsetAllocator
	{
		public FunctionOffsetAllocator(IList<ModuleFunction> moduleFunctions)
		{
			_functionOffsetsByToken = new Dictionary<uint, uint>(moduleFunctions.Count);
			var contributorOffset = 0u;

			var moduleFunctionsInContributorOrder = moduleFunctions.OrderBy(f => f.StoredFunction.Offset).ToArray();
			foreach (var function in moduleFunctionsInContributorOrder)
			{
				_functionOffsetsByToken[function.Definition.MetadataToken.ToUInt32()] = contributorOffset;

				if (function.Definition.HasBody)
					contributorOffset += (uint) function.Definition.Body.CodeSize;
			}
		}

		public uint GetOffsetForFunction(uint functionToken)
		{
			return _functionOffsetsByToken[functionToken];
		}

		private IDictionary<uint, uint> _functionOffsetsByToken;
	}
}
