/*
 * Wraps a runtime-loaded Assembly as a ReflectedAssembly, so the shared reflection model can list
 * its types and attributes and identify it through CLR reflection. Types are wrapped as ClrType
 * through WrapType and attributes as ClrAttribute. The identity hash is built from the assembly's
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution.Reflection.Clr
{
    public class ClrAssembly : ReflectedAssembly
    {
        [SuppressMessage("ReSharper", "NotAccessedField.Local")]
        private readonly Assembly _clrAssembly;

        public ClrAssembly(Assembly clrAssembly)
        {
            _clrAssembly = clrAssembly;
        }

        #region Overrides of ReflectedAssembly

        protected override IEnumerable<ReflectedType> GetTypes()
        {
            try
            {
                // GetTypes runs eagerly inside the try, so only its load failures are caught here.
                // The Select that wraps each type runs later, when the caller enumerates the
                // result.
                return _clrAssembly.GetTypes().Select(GetWrappedType);
            }
            catch(ReflectionTypeLoadException ex)
            {
                // Loader errors are folded into one exception with one message per line. With no
                // loader errors, the original exception is rethrown unchanged.
                if (ex.LoaderExceptions.Any())
                    throw new Exception(ex.LoaderExceptions.JoinAsStrings("\r\n"));

                throw;
            }
        }

        public override string Name => _clrAssembly.GetName().Name;
        public override string FullName => _clrAssembly.FullName;

        public override FilePath FilePath => _clrAssembly.GetLocationOnDisk(true);

        protected override ReflectedType WrapType(object underlyingType) => new ClrType(this, (Type)underlyingType);

        public override IEnumerable<ReflectedAttribute> GetAttributes() => 
			ExecutionPlatform.GetCustomAttributes(_clrAssembly, true).Select(m => new ClrAttribute(this, m)).Cast<ReflectedAttribute>().ToArray();

        protected override ulong GetIdentityHash()
        {
            var hash = new FNV64(2166136261ul);
            hash.AddToHash(_clrAssembly.GetName().ToString());
            return hash.Value;
        }

        #endregion

        public Assembly UnderlyingAssembly => _clrAssembly;
    }
}
