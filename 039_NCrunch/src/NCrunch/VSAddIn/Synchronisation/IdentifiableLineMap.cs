/*
 * Pairs a Guid with a DocumentLineMap, and both can only be assigned inside this class.
 */
using System;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class IdentifiableLineMap
    {
        public Guid Id { get; private set; }
        private void SetId(Guid value) { Id = value; }

        public DocumentLineMap LineMap { get; private set; }
        private void SetLineMap(DocumentLineMap value) { LineMap = value; }
        
    }
}
