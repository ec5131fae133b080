/*
 * An immutable, serializable location made of a container file number and an index in that file;
 * ToString prints file 3, index 17 as "3/17".
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public struct RdiControlFlowLinePosition
    {
        public readonly uint ContainerFileNumber;
        public readonly uint IndexInFile;

        public RdiControlFlowLinePosition(uint containerFileNumber, uint indexInFile)
        {
            ContainerFileNumber = containerFileNumber;
            IndexInFile = indexInFile;
        }

        public override string ToString()
        {
            return ContainerFileNumber + "/" + IndexInFile;
        }
    }
}
