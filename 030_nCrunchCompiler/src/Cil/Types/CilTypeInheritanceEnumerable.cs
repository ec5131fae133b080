/*
 * Walks from a type definition up through its chain of base types, yielding the starting type
 * first and then each result of ResolveBaseType until one returns null. Both the enumerable and
 * the enumerator are structs. The public GetEnumerator returns the struct directly, so foreach
 * avoids boxing. Use through the interfaces boxes the struct and first calls
 * EnforceBoxingRestriction. Reset is not supported, so a walk is restarted by calling
 * GetEnumerator again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public struct CilTypeInheritanceEnumerable : IEnumerable<CilTypeDefinition>, IEnumerable
    {
        private CilTypeDefinition _startingType;

        public CilTypeInheritanceEnumerable(CilTypeDefinition startingType)
        {
            _startingType = startingType;
        }

        public CilTypeInheritanceEnumerator GetEnumerator()
        {
            return new CilTypeInheritanceEnumerator(_startingType);
        }

        IEnumerator<CilTypeDefinition> IEnumerable<CilTypeDefinition>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }

    public struct CilTypeInheritanceEnumerator : IEnumerator<CilTypeDefinition>, IEnumerator
    {
        private CilTypeDefinition _current;
        /// <summary>
        /// With this flag set, the first MoveNext yields the starting type itself without resolving
        /// anything.
        /// </summary>
        private bool _isFirst;

        public CilTypeInheritanceEnumerator(CilTypeDefinition startingType)
        {
            _current = startingType;
            _isFirst = true;
        }

        public CilTypeDefinition Current
        {
            get { return _current; }
        }

        object IEnumerator.Current
        {
            get
            {
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return _current;
            }
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            if (_isFirst)
                _isFirst = false;
            else
            {
                // After the first step, each call moves to the base type. Example: for C whose
                // base is B, and B's base resolves to null, the walk yields C, then B, and then
                // returns false.
                var baseType = _current.ResolveBaseType();
                if (baseType == null)
                    return false;

                _current = baseType.Value;
            }

            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
