namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// How a recorded value is logged and read back. CallingMethodScopeFrameIndex carries the
	/// scope frame index of a called method rather than a value of the program. NotSet marks a data
	/// point that recorded no value in a frame, Undetermined a value that could not be worked out,
	/// NullPlaceholder a logged value with no bytes (null). The names after those are the
	/// spellings the readers of the log use for the same types.
	/// </summary>
	public enum RdiDataReferenceDataType : byte
	{
		Unknown,
		Unsupported,
		Boolean,
		SByte,
		Byte,
		Char,
		Short,
		UShort,
		Int,
		UInt,
		Long,
		ULong,
		Float,
		Double,
		String,
		Object,
		Custom,
		CallingMethodScopeFrameIndex,
		Guid,
		NotSet,
		Undetermined,
		NullPlaceholder,

		Undefined = Unknown,
		Bool = Boolean,
		Int16 = Short,
		UInt16 = UShort,
		Int32 = Int,
		UInt32 = UInt,
		Int64 = Long,
		UInt64 = ULong,
		Single = Float,
		CustomDataType = Custom,
		Ref = CallingMethodScopeFrameIndex,
		Unavailable = NotSet, Reference = Object
	}
}
