namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// What a recorded value was read from. MethodCallTargetReference is the engine's name for
	/// BrowsableMethodCall, the call whose target method's frames can be browsed.
	/// </summary>
	public enum RdiDataReferenceType : byte
	{
		Variable,
		SignatureParameter,
		InternalParameter,
		Field,
		MethodReturnResult,
		BrowsableMethodCall,

		MethodCallTargetReference = BrowsableMethodCall,
		MethodCall = BrowsableMethodCall, ForwardNavigation = BrowsableMethodCall, ParameterValue = MethodReturnResult,
		LocalAddress = Variable, ParameterAddress = SignatureParameter, ParameterReference = InternalParameter, FieldAddress = Field
	}
}
