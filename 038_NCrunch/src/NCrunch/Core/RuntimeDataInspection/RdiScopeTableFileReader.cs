/*
 * Lazily yields one BoundRdiScopeTableEntry per starting scope counted in the reader's table
 * header, pairing each one-based scope index with the entry ReadIndexHead returns for it. State 0
 * starts at index 1, and state 1 resumes after a yield by advancing the index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection;

public partial class RdiScopeTableFileReader
    {
        private sealed partial class ScopeEntryIterator : IEnumerable<BoundRdiScopeTableEntry>, IEnumerable, IEnumerator<BoundRdiScopeTableEntry>, IDisposable, IEnumerator
        {
            [DebuggerHidden]
            public ScopeEntryIterator(int initialState)
            {
                state = initialState;
                initialThreadId = Thread.CurrentThread.ManagedThreadId;
            }

            bool IEnumerator.MoveNext()
            {
                RdiScopeTableFileReader fileReader = reader;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        scopeIndex = 1u;
                        break;
                    case 1:
                        {
                            state = -1;
                            uint num = scopeIndex + 1;
                            scopeIndex = num;
                            break;
                        }
                }
                // Indexes are one-based and the bound is inclusive. With Count 3 this yields
                // indexes 1, 2 and 3, and index 4 ends the sequence; with Count 0 nothing is
                // yielded.
                if ((long)scopeIndex <= fileReader.tableHeader.StartingScopes.Count)
                {
                    RdiScopeTableEntry scopeEntry = fileReader.ReadIndexHead(scopeIndex);
                    current = new BoundRdiScopeTableEntry(scopeIndex, scopeEntry);
                    state = 1;
                    return true;
                }
                // State stays -1 after this, so further calls hit the default case and keep
                // returning false.
                return false;
            }
        }
    }
