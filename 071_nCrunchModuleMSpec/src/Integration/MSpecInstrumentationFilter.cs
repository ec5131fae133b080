/*
 * Decides for each method whether instrumentation may touch it. It refuses only parameterless
 * instance constructors of non-abstract types that declare a Behaves_like, It or Establish field.
 * The type ids are rebuilt whenever a method from a different assembly arrives.
 */
using nCrunch.Compiler;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Module.MSpec.Discovery;

namespace nCrunch.Module.MSpec.Integration
{
	public class MSpecInstrumentationFilter : IInstrumentationFilter
	{
		MSpecFrameworkTypeIds _typeIds;

		public bool CheckIfMethodCanBeInstrumented(CilAssembly assembly, CilMethodDefinition method)
		{
			// The cache is keyed by assembly reference, so alternating between two assemblies
			// rebuilds the ids every time.
			if (_typeIds == null || !ReferenceEquals(_typeIds.Assembly, assembly))
				_typeIds = new MSpecFrameworkTypeIds(assembly);

			if (!method.IsInstanceConstructor)
				return true;

			var declaringType = method.ResolveDeclaringType();

			if (declaringType.IsAbstract)
				return true;

			if (method.Signature.ParameterCount > 0)
				return true;

			if (typeContainsMSpecDeclarations(declaringType))
				return false;

			return true;
		}

		bool typeContainsMSpecDeclarations(CilTypeDefinition declaringType)
		{
			foreach (var field in declaringType.Fields)
			{
				// Each id is optional. A missing id is skipped rather than compared, and the same
				// applies to the two checks below.
				if (_typeIds.BehavesLikeReference.HasValue)
					if (field.Signature.IsOfType(_typeIds.BehavesLikeReference.Value))
						return true;

				if (_typeIds.ItReference.HasValue)
					if (field.Signature.IsOfType(_typeIds.ItReference.Value))
						return true;

				if (_typeIds.EstablishReference.HasValue)
					if (field.Signature.IsOfType(_typeIds.EstablishReference.Value))
						return true;
			}

			return false;
		}
	}
}
