namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	/// <summary>
	/// Holds one module's name bytes, object name and stream index. All three are set once in the
	/// constructor and are read-only afterwards.
	/// </summary>
	public class StoredModuleData
	{
		private byte[] moduleNameInBytes;
		private string moduleObjectName;
		private ushort streamIndex;
		
		/// <summary>
		/// The byte array is kept by reference, not copied. No argument is checked for null.
		/// </summary>
		public StoredModuleData(byte[] moduleNameInBytes, string moduleObjectName, ushort streamIndex)
		{
			setModuleNameInBytes(moduleNameInBytes);
			setModuleObjectName(moduleObjectName);
			setStreamIndex(streamIndex);
		}
		
		public byte[] ModuleNameInBytes
		{
			get
			{
				return moduleNameInBytes;
			}
		}
		
		private void setModuleNameInBytes(byte[] b)
		{
			moduleNameInBytes = b;
		}
		
		public string ModuleObjectName
		{
			get
			{
				return moduleObjectName;
			}
		}
		
		private void setModuleObjectName(string b)
		{
			moduleObjectName = b;
		}
		
		public ushort StreamIndex
		{
			get
			{
				return streamIndex;
			}
		}
		
		private void setStreamIndex(ushort b)
		{
			streamIndex = b;
		}
	}
}
