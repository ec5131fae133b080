using System;

namespace nCrunch.Common.ModuleManagement
{
    /// <summary>
    /// An extension offered by a module: the type to create, and the one instance created from it
    /// in this process.
    /// </summary>
    [Serializable]
    public class ModuleExtensionReference
    {
        [NonSerialized]
        private IModuleExtension _instance;

        private ModuleExtensionReference()
        {
        }

        public ModuleExtensionReference(ModuleTypeReference extensionType)
        {
            ExtensionType = extensionType;
        }

        public static ModuleExtensionReference Create<TExtensionType>() where TExtensionType : IModuleExtension
        {
            return new ModuleExtensionReference(new ModuleTypeReference(typeof(TExtensionType)));
        }

        public ModuleTypeReference ExtensionType { get; private set; }

        /// <summary>
        /// Created on first call and shared afterwards.
        /// </summary>
        public IModuleExtension GetInstance()
        {
            if (_instance == null)
                _instance = (IModuleExtension)Activator.CreateInstance(ExtensionType.ResolvedType);

            return _instance;
        }

        public override string ToString()
        {
            return ExtensionType.ToString();
        }
    }
}
