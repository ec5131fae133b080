/*
 * Records one resolved dependency: the target component, the reference's properties, and whether
 * the reference is implicit or copied. The constructor stores the dictionary it is given rather
 * than a copy.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Core
{
    public class ComponentReference : ICloneable
    {
        public ComponentReference(SnapshotComponent component, Dictionary<string, string> properties, bool isImplicitReference, bool isCopiedReference)
        {
            Component = component;
            Properties = properties;
            IsImplicitReference = isImplicitReference;
            IsCopiedReference = isCopiedReference;
        }

        public SnapshotComponent Component { get; private set; }

        public Dictionary<string, string> Properties { get; private set; }

        public bool IsImplicitReference { get; private set; }

        public bool IsCopiedReference { get; private set; }
            
        /// <summary>
        /// The copy gets the component's own Clone result and a new dictionary built from
        /// Properties, so later edits to the copy's properties do not reach the original.
        /// </summary>
        public object Clone()
        {
            return new ComponentReference((SnapshotComponent) Component.Clone(), new Dictionary<string, string>(Properties), IsImplicitReference, IsCopiedReference);
        }

        public override string ToString()
        {
            return Component.ToString();
        }
    }
}
