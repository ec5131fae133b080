/*
 * Describes a range of symbol records together with a type filter and a factory. It hands out a
 * fresh CilLegacySymbolRecordEnumerator on each GetEnumerator call, so the same range can be
 * walked any number of times. Nothing is read until enumeration starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacySymbolRecordEnumerable<TRecordType> : IEnumerable<TRecordType>
    {
        private readonly CilAddress _position;
        private readonly uint _endOffset;
        private readonly Func<ushort, bool> _recordFilter;
        private readonly Func<CilAddress, TRecordType> _constructor;

        public CilLegacySymbolRecordEnumerable(CilAddress recordRangeStart, uint rangeEndOffset, Func<ushort, bool> recordFilter, Func<CilAddress, TRecordType> constructor)
        {
            _position = recordRangeStart;
            _endOffset = rangeEndOffset;
            _recordFilter = recordFilter;
            _constructor = constructor;
        }

        /// <summary>
        /// Returning the struct directly lets foreach avoid boxing; the interface implementations
        /// box it and therefore call EnforceBoxingRestriction first.
        /// </summary>
        public CilLegacySymbolRecordEnumerator<TRecordType> GetEnumerator()
        {
            return new CilLegacySymbolRecordEnumerator<TRecordType>(_position, _endOffset, _recordFilter, _constructor);
        }

        IEnumerator<TRecordType> IEnumerable<TRecordType>.GetEnumerator()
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
}
