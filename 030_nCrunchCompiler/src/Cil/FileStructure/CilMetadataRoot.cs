/*
 * Parses the CLI metadata root at a given address. It checks the signature, uses the
 * version-length field to find the stream header count, then walks every stream header. For each
 * recognised stream name it records where the header sits, where the data starts and how large it
 * is. The data start of every stream, recognised or not, is kept sorted by offset for
 * GetNextOrCurrentStreamAddress. AlignWithFileChanges rewrites this root's header offsets and
 * sizes to follow heaps moved in the output, resolving the old values against a source root, while
 * DumpAsText walks the same headers to label byte ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.FileStructure
{
	public class CilMetadataRoot
	{
		/// <summary>
		/// Start of the root; every stream header's data offset is relative to this address.
		/// </summary>
		private readonly CilAddress _metadataRootAddress;
		/// <summary>
		/// Bytes from the root start to the end of the last stream header; only DumpAsText reads
		/// it.
		/// </summary>
		private readonly uint _metadataRootSizeInBytes;

		/// <summary>
		/// The *PointerAddress fields hold the address of a stream's header, whose first four bytes
		/// are the data offset, not of its data; mapHeapPositionAndSize writes through them.
		/// </summary>
		public readonly CilAddress PdbHeapPointerAddress;

		public readonly CilAddress StringHeapPointerAddress;
		public readonly CilAddress UserStringHeapPointerAddress;
		public readonly CilAddress BlobHeapPointerAddress;
		public readonly CilAddress GuidHeapPointerAddress;
		public readonly CilAddress MetadataHeapPointerAddress;

		/// <summary>
		/// Each heap's data start is the root address plus its header's offset, with the header's
		/// size beside it.
		/// </summary>
		public readonly CilAddress StringHeapAddress;
		public readonly uint StringHeapSize;

		public readonly CilAddress UserStringHeapAddress;
		public readonly uint UserStringsHeapSize;

		public readonly CilAddress BlobHeapAddress;
		public readonly uint BlobHeapSize;

		public readonly CilAddress GuidHeapAddress;
		public readonly uint GuidHeapSize;

		public readonly CilAddress MetadataHeapAddress;
		public readonly uint MetadataHeapSize;

		public readonly CilAddress PdbHeapAddress;
		public readonly uint PdbHeapSize;
		/// <summary>
		/// Data start of every stream header, known name or not, sorted by offset in the
		/// constructor.
		/// </summary>
		private CilAddress[] _heapAddresses;

		public CilMetadataRoot(CilAddress metadataRootAddress)
		{
			// Rejects an invalid address, or a root whose first four bytes differ from the
			// expected signature, before anything else is read.
			if (!metadataRootAddress.IsValid() || metadataRootAddress.ReadUInt32() != 0x424A5342)
				throw new CilFormatException("CLI metadata root is invalid.  This is not a valid assembly");
			_metadataRootAddress = metadataRootAddress;
			var streamHeaderCountAddress = getStreamHeaderCountAddress();
			var streamCount = streamHeaderCountAddress.ReadUInt16();
			var streams = new List<CilAddress>(8);

			// Headers follow the two-byte count directly: a 4-byte offset from the root, a 4-byte
			// size, then a null-terminated name padded to a 4-byte boundary.
			var streamAddress = streamHeaderCountAddress + 2;
			for (var i = 0; i < streamCount; i++)
			{
				var dataStreamAddress = metadataRootAddress + streamAddress.ReadUInt32();
				var dataSize = (streamAddress + 4).ReadUInt32();

				var streamName = new CilNullTerminatedString(streamAddress + 8);

				// Every stream is kept for ordering, including names not matched below, which get
				// no dedicated fields.
				streams.Add(dataStreamAddress);
				                  
				// If a name appears twice, the later header overwrites the fields set by the
				// earlier one.
				if (streamName == "#~")
				{
					MetadataHeapPointerAddress = streamAddress;
					MetadataHeapAddress = dataStreamAddress;
					MetadataHeapSize = dataSize;
				}
				else if (streamName == "#US")
				{
					UserStringHeapPointerAddress = streamAddress;
					UserStringHeapAddress = dataStreamAddress;
					UserStringsHeapSize = dataSize;
				}
				else if (streamName == "#Blob")
				{
					BlobHeapPointerAddress = streamAddress;
					BlobHeapAddress = dataStreamAddress;
					BlobHeapSize = dataSize;
				}
				else if (streamName == "#GUID")
				{
					GuidHeapPointerAddress = streamAddress;
					GuidHeapAddress = dataStreamAddress;
					GuidHeapSize = dataSize;
				}
				else if (streamName == "#Strings")
				{
					StringHeapPointerAddress = streamAddress;
					StringHeapAddress = dataStreamAddress;
					StringHeapSize = dataSize;
				}
				else if (streamName == "#Pdb")
				{
					PdbHeapPointerAddress = streamAddress;
					PdbHeapAddress = dataStreamAddress;
					PdbHeapSize = dataSize;
				}

				AdvanceToNextStream(ref streamAddress);
			}

			// Sorting lets GetNextOrCurrentStreamAddress stop at the first match in a forward
			// scan.
			_heapAddresses = streams.OrderBy(a => a.Offset).ToArray();
			// After the loop streamAddress sits just past the last header, so this spans the fixed
			// part, version, flags, count and all headers.
			_metadataRootSizeInBytes = streamAddress.Offset - _metadataRootAddress.Offset;
		}

		private CilAddress getStreamHeaderCountAddress()
		{
			// Example: a version length of 12 puts the count at root + 16 + 12 + 2 = root + 30.
			var versionStringLength = (_metadataRootAddress + 12).ReadUInt32();

			// fixed header including the version length field (16 bytes) + version string (variable) + flags (2 bytes)
			return _metadataRootAddress + 16 + versionStringLength + 2;
		}

		/// <summary>
		/// Skips 8 bytes of offset and size plus the name and its terminator rounded up to 4. For
		/// "#~" that is 8 + align(3) = 12 bytes, and for "#Strings" it is 8 + align(9) = 20 bytes.
		/// </summary>
		private void AdvanceToNextStream(ref CilAddress streamAddress)
		{
			streamAddress = streamAddress + (alignToMultipleOf4((streamAddress + 8).ReadNullTerminatedStringSizeInBytes() + 1) + 8);
		}

		/// <summary>
		/// Returns the first stream data start at or after the given offset. An offset exactly on a
		/// stream start returns that stream, and one past every stream start returns
		/// CilAddress.Empty.
		/// </summary>
		public CilAddress GetNextOrCurrentStreamAddress(CilAddress addressBeforeOrOnStream)
		{
			for (var i = 0; i < _heapAddresses.Length; i++)
			{
				var streamAddress = _heapAddresses[i];
				if (streamAddress.Offset >= addressBeforeOrOnStream.Offset)
					return streamAddress;
			}

			return CilAddress.Empty;
		}

		/// <summary>
		/// Rounds up to the next multiple of 4. Addition binds tighter than &amp;, so 5 gives 8
		/// &amp; ~3 = 8 and 8 gives 11 &amp; ~3 = 8.
		/// </summary>
		private uint alignToMultipleOf4(uint value)
		{
			return (uint) (3U + value & 0xFFFFFFFCUL);
		}

		/// <summary>
		/// Expects the header to still hold the source offset and size. The offset is resolved
		/// against the source root, both the heap's start and end are mapped into the output, the
		/// offset is rewritten relative to this root, and the new size is mapped end minus mapped
		/// start. Example: source root 0x1000, offset 0x6C and size 0x200 give 0x106C..0x126C; if
		/// these map to 0x10A0 and 0x1480 with this root at 0x1000, 0xA0 and 0x3E0 are written. A
		/// second run on the same header would map values that are already mapped.
		/// </summary>
		private void mapHeapPositionAndSize(CilAddress pointerAddress, CilManipulatedFileContent outputFileContent, CilAddress sourceMetadataRootAddress)
		{
			var sourceHeapAddress = sourceMetadataRootAddress + pointerAddress.ReadUInt32();
			var finalHeapAddress = outputFileContent.MapSourceAddressToTargetAddress(sourceHeapAddress);
			pointerAddress.WriteUInt32(finalHeapAddress.Offset - _metadataRootAddress.Offset);
			var sizeAddress = pointerAddress + 4;
			var sourceHeapSize = sizeAddress.ReadUInt32();
			var sourceHeapEndAddress = sourceHeapAddress + sourceHeapSize;
			var finalHeapEndAddress = outputFileContent.MapSourceAddressToTargetAddress(sourceHeapEndAddress);
			var newSize = finalHeapEndAddress.Offset - finalHeapAddress.Offset;
			sizeAddress.WriteUInt32(newSize);
		}

		/// <summary>
		/// Only headers whose pointer address is not null are mapped. The source root's address is
		/// passed so that the stored offsets resolve against the source layout.
		/// </summary>
		public void AlignWithFileChanges(CilManipulatedFileContent outputFileContent, CilMetadataRoot sourceMetadataRoot)
		{
			if (!StringHeapPointerAddress.IsNull)
				mapHeapPositionAndSize(StringHeapPointerAddress, outputFileContent, sourceMetadataRoot._metadataRootAddress);
			if (!UserStringHeapPointerAddress.IsNull)
				mapHeapPositionAndSize(UserStringHeapPointerAddress, outputFileContent, sourceMetadataRoot._metadataRootAddress);
			if (!BlobHeapPointerAddress.IsNull)
				mapHeapPositionAndSize(BlobHeapPointerAddress, outputFileContent, sourceMetadataRoot._metadataRootAddress);
			if (!GuidHeapPointerAddress.IsNull)
				mapHeapPositionAndSize(GuidHeapPointerAddress, outputFileContent, sourceMetadataRoot._metadataRootAddress);
			if (!MetadataHeapPointerAddress.IsNull)
				mapHeapPositionAndSize(MetadataHeapPointerAddress, outputFileContent, sourceMetadataRoot._metadataRootAddress);
			if (!PdbHeapPointerAddress.IsNull)
				mapHeapPositionAndSize(PdbHeapPointerAddress, outputFileContent, sourceMetadataRoot._metadataRootAddress);
		}

		public CilNullTerminatedString Version
		{
			// The version string starts right after the 16-byte fixed part.
			get { return new CilNullTerminatedString(_metadataRootAddress + 16); }
		}

		public void DumpAsText(CilTextDumpOperation dumpOperation)
		{
			dumpOperation.DeclareDataRange(_metadataRootAddress, _metadataRootSizeInBytes, "Metadata Root");
			dumpOperation.DeclareDataRange(_metadataRootAddress, 4, "Signature (Magic)");
			dumpOperation.DeclareDataRange(_metadataRootAddress + 4, 2, "MajorVersion");
			dumpOperation.DeclareDataRange(_metadataRootAddress + 6, 2, "MinorVersion");
			dumpOperation.DeclareDataRange(_metadataRootAddress + 8, 4, "Reserved");
			dumpOperation.DeclareDataRange(_metadataRootAddress + 12, 4, "Length");
			var metadataVersionLength = (_metadataRootAddress + 12).ReadUInt32();
			dumpOperation.DeclareDataRange(_metadataRootAddress + 16, metadataVersionLength, "Version '" + Version + "'");
			var streamHeaderCountAddress = getStreamHeaderCountAddress();
			// Flags are the two bytes immediately before the header count.
			dumpOperation.DeclareDataRange(streamHeaderCountAddress - 2, 2, "Flags");
			dumpOperation.DeclareDataRange(streamHeaderCountAddress, 2, "Header count");
			var streamCount = streamHeaderCountAddress.ReadUInt16();

			var streamAddress = streamHeaderCountAddress + 2;
			for (var i = 0; i < streamCount; i++)
			{
				var headerAddress = streamAddress;
				var dataStreamAddress = _metadataRootAddress + streamAddress.ReadUInt32();
				var dataSize = (streamAddress + 4).ReadUInt32();
				var streamName = new CilNullTerminatedString(streamAddress + 8);
				dumpOperation.DeclareDataRange(dataStreamAddress, dataSize, "Metadata stream '" + streamName + "'");

				// Advancing first lets the header's full padded length be measured as the distance
				// moved.
				AdvanceToNextStream(ref streamAddress);
				dumpOperation.DeclareDataRange(headerAddress, streamAddress.Offset - headerAddress.Offset, "Stream header");
				dumpOperation.DeclareDataRange(headerAddress, 4, "Data address");
				dumpOperation.DeclareDataRange(headerAddress + 4, 4, "Data size");
				dumpOperation.DeclareDataRange(headerAddress + 8, streamName.GetLengthInBytes() + 1, "Name: '" + streamName + "'");
			}
		}
	}
}
