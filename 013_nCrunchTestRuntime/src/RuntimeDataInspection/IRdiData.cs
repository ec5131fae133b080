/*
 * Plain data records for runtime data inspection. File pointers locate an entry by container file
 * number and index, where file number zero means null, and scope-frame index entries chain
 * backward through PreviousFrame from a head holding the frame count and last frame.
 */
namespace nCrunch.TestRuntime.RuntimeDataInspection
{
  public partial struct RdiFilePointer
  {
    public uint ContainerFileNumber;
    public uint IndexInFile;

    public bool IsNull => ContainerFileNumber == 0;
  }

  public struct RdiDataValueEntry
  {
    public long InterprocessThreadId;    
    public uint DataPointTransientId;
    public bool IsNull => InterprocessThreadId == 0;
  }

  public struct AllocatedStructure
  {
    public unsafe byte *PositionInMemory;
    public RdiFilePointer PositionInFile;
  }

  public struct RdiScopeFrameIndexEntry
  {
    public long InterprocessThreadId;
    public RdiFilePointer FrameStartInLog;
    public RdiFilePointer PreviousFrame;
  }

  public struct RdiScopeFrameIndexHead
  {
    public uint FrameCount;    
    public RdiFilePointer LastFrame;
  }
}
