/*
 * Widens the metadata tables of a target structure to fit rows added during manipulation. It first
 * sets the target's heap index widths, row counts, coded index sizes and per-row sizes, in that
 * order, since each step depends on the ones before it. It then records byte edits in a
 * CilRangeMap instead of editing bytes directly. New rows are re-encoded from maximum column
 * widths and inserted after their source table. An existing table whose row width changed is
 * removed and re-inserted at its old offset with every row re-encoded. The source structure is
 * only read.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Tables.ColumnTypes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class CilTableManipulator
	{
		private CilTableStructure _sourceTableStructure;
		private CilTableStructure _targetTableStructure;
		private readonly FileStructure.CilMetadataRoot _sourceMetadataRoot;

		public CilTableManipulator(CilTableStructure sourceTableStructure, CilTableStructure targetTableStructure, FileStructure.CilMetadataRoot sourceMetadataRoot)
		{
			_sourceTableStructure = sourceTableStructure;
			_targetTableStructure = targetTableStructure;
			_sourceMetadataRoot = sourceMetadataRoot;
		}

		public void InsertStructuredData(CilTableStructureAdjustment[] adjustmentsByTableId, uint blobHeapSizeIncrease, uint stringHeapSizeIncrease, uint guidHeapSizeIncrease, CilRangeMap rangeMap, CilModule parentModule)
		{
			// An index stays 4 bytes if it is 4 in the source; otherwise it widens to 4 only when
			// the source heap size plus the growth exceeds 65536. Example: a 60000-byte blob heap
			// growing by 6000 reaches 66000 and so gets 4-byte indexes.
			_targetTableStructure.BlobHeapIndexSize = (uint) (_sourceTableStructure.BlobHeapIndexSize == 4 || (_sourceMetadataRoot.BlobHeapSize + blobHeapSizeIncrease) > 65536 ? 4 : 2);
			_targetTableStructure.StringHeapIndexSize = (uint) (_sourceTableStructure.StringHeapIndexSize == 4 || (_sourceMetadataRoot.StringHeapSize + stringHeapSizeIncrease) > 65536 ? 4 : 2);
			_targetTableStructure.GuidHeapIndexSize = (uint) (_sourceTableStructure.GuidHeapIndexSize == 4 || (_sourceMetadataRoot.GuidHeapSize + guidHeapSizeIncrease) > 65536 ? 4 : 2);

			// Coded index widths depend on row counts, and row sizes depend on all index widths,
			// so these three calls must stay in this order.
			updateTableRowCounts(adjustmentsByTableId);
			_targetTableStructure.CalculateCodedIndexSizes(parentModule);
			updateTableSizes();

			// A set, so a table needing a rebuild for several reasons is rebuilt once.
			var tablesToRebuildDueToAdjustments = new HashSet<CilTableColumnSet>();
				
			if (_targetTableStructure.BlobHeapIndexSize != _sourceTableStructure.BlobHeapIndexSize)
				addTablesWithColumn<CilBlobHeapIndexColumn>(tablesToRebuildDueToAdjustments);
			if (_targetTableStructure.StringHeapIndexSize != _sourceTableStructure.StringHeapIndexSize)
				addTablesWithColumn<CilStringHeapIndexColumn>(tablesToRebuildDueToAdjustments);
			if (_targetTableStructure.GuidHeapIndexSize != _sourceTableStructure.GuidHeapIndexSize)
				addTablesWithColumn<CilGuidHeapIndexColumn>(tablesToRebuildDueToAdjustments);

			findTablesToRebuildDueToRowCountAdjustments(adjustmentsByTableId, tablesToRebuildDueToAdjustments);
			// New rows go after each source table's end, while rebuilt tables replace the source
			// bytes at their start.
			insertNewRows(adjustmentsByTableId, rangeMap);

			foreach (var table in tablesToRebuildDueToAdjustments)
				rebuildTable(table, rangeMap);

		}

		public int GetMetadataHeapSizeDeltaFromManipulation()
		{
			// The unsigned difference is cast to int, so a target smaller than the source gives a
			// negative delta.
			return (int) (_targetTableStructure.GetRawMetadataHeapSize() - _sourceTableStructure.GetRawMetadataHeapSize());
		}

		/// <summary>
		/// Buffered rows hold every column at its maximum width, so the row count is the buffer
		/// position over the maximum row size: 42 bytes with a 14-byte maximum row is 3 rows. Each
		/// column is re-encoded to its target width, and the block is inserted at the source
		/// table's end offset.
		/// </summary>
		private void insertNewRows(CilTableStructureAdjustment[] adjustmentsByTableId, CilRangeMap rangeMap)
		{
			for (var t = 0; t < adjustmentsByTableId.Length; t++)
			{
				var newRowBuffer = adjustmentsByTableId[t].NewRowData;
				// Tables with no buffered rows are skipped.
				if (newRowBuffer == null || newRowBuffer.Position <= 0)
					continue;

				var tableLayout = CilTableStructure.Tables[t];
				var rowCount = newRowBuffer.Position/tableLayout.GetMaxTableRowSize();

				var newData = new byte[rowCount*_targetTableStructure.TableInfo[t].SizePerRowInBytes];
				var buildBufferAddress = newRowBuffer.GetAddress(0);
				var insertDataAddress = new CilAddress(newData, 0);
				for (var r = 0; r < rowCount; r++)
					for (var c = 0; c < tableLayout.Columns.Length; c++)
					{
						var column = tableLayout.Columns[c];
						var maxSize = column.GetMaxSize();
						var newSize = column.GetSize(_targetTableStructure);

						column.CopyData(buildBufferAddress, maxSize, insertDataAddress, newSize);

						buildBufferAddress.Advance(maxSize);
						insertDataAddress.Advance(newSize);
					}

				rangeMap.AddRange(new CilInsertDataRange(_sourceTableStructure.TableInfo[t].TableAddress.Offset + _sourceTableStructure.TableInfo[t].TableSizeInBytes, newData));
			}
		}

		/// <summary>
		/// Existing tables whose per-row size changed, for instance through wider coded indexes
		/// after row growth, must be re-encoded. Tables absent from the source have no bytes to
		/// rewrite.
		/// </summary>
		private void findTablesToRebuildDueToRowCountAdjustments(CilTableStructureAdjustment[] newRowDataByTableId, HashSet<CilTableColumnSet> tablesToRebuild)
		{
			for (var t = 0; t < newRowDataByTableId.Length; t++)
			{
				var tableLayout = CilTableStructure.Tables[t];

				var sourceTableExists = _sourceTableStructure.TableInfo[t].TableExists;
				var spaceRequiredPerRowDiffers = _targetTableStructure.TableInfo[t].SizePerRowInBytes != _sourceTableStructure.TableInfo[t].SizePerRowInBytes;
				if (sourceTableExists && spaceRequiredPerRowDiffers)
					tablesToRebuild.Add(tableLayout);
			}
		}

		/// <summary>
		/// For tables with buffered rows, their count is added to the target's row count and the
		/// table is marked as existing, so an absent table gets created. Other tables take the
		/// source count.
		/// </summary>
		private void updateTableRowCounts(CilTableStructureAdjustment[] newRowDataByTableId)
		{
			for (var t = 0; t < newRowDataByTableId.Length; t++)
			{
				var buffer = newRowDataByTableId[t].NewRowData;
				if (buffer != null && buffer.Position > 0)
				{
					var rowCount = buffer.Position/CilTableStructure.Tables[t].GetMaxTableRowSize();
					_targetTableStructure.TableInfo[t].NumberOfRows += rowCount;
					_targetTableStructure.TableInfo[t].TableExists = true;
				}
				else
				{
					_targetTableStructure.TableInfo[t].NumberOfRows = _sourceTableStructure.TableInfo[t].NumberOfRows;
				}
			}
		}

		private void updateTableSizes()
		{
			// Recomputes the row size for each table id from 0 to 55 that has a layout, using the
			// target's new widths.
			for (var currentTableId = 0; currentTableId < 56; currentTableId++)
			{
				var tableLayout = CilTableStructure.Tables[currentTableId];
				if (tableLayout != null)
					_targetTableStructure.TableInfo[currentTableId].SizePerRowInBytes = tableLayout.GetTableRowSize(_targetTableStructure);
			}
		}

		/// <summary>
		/// Adds each table layout with at least one column of the given heap index type.
		/// </summary>
		private void addTablesWithColumn<TColumnType>(HashSet<CilTableColumnSet> tables)
			where TColumnType : CilTableColumn
		{
			for (var t = 0; t < 56; t++)
			{
				var tableLayout = CilTableStructure.Tables[t];
				if (tableLayout != null)
				{
					for (var c = 0; c < tableLayout.Columns.Length; c++)
					{
						var column = tableLayout.Columns[c];
						if (column is TColumnType)
							tables.Add(tableLayout);
					}
				}
			}
		}

		/// <summary>
		/// Copies only the source rows, since added rows arrive through insertNewRows. The old
		/// bytes are removed and the re-encoded rows inserted at the same offset. Example: 10 rows
		/// of three 2-byte columns, the first widening to 4, remove 60 bytes and insert 80.
		/// </summary>
		private void rebuildTable(CilTableColumnSet tableToRebuild, CilRangeMap rangeMap)
		{
			removeOldTable(tableToRebuild, rangeMap);

			var oldTableInfo = _sourceTableStructure.TableInfo[(int) tableToRebuild.TableId];
			var newTableInfo = _targetTableStructure.TableInfo[(int) tableToRebuild.TableId];
			var newData = new byte[oldTableInfo.NumberOfRows*newTableInfo.SizePerRowInBytes];

			var oldTableAddress = oldTableInfo.TableAddress;
			var newTableAddress = new CilAddress(newData, 0);

			for (var i = 0; i < oldTableInfo.NumberOfRows; i++)
				for (var c = 0; c < tableToRebuild.Columns.Length; c++)
				{
					var column = tableToRebuild.Columns[c];
					var oldSize = column.GetSize(_sourceTableStructure);
					var newSize = column.GetSize(_targetTableStructure);

					column.CopyData(oldTableAddress, oldSize, newTableAddress, newSize);

					oldTableAddress.Advance(oldSize);
					newTableAddress.Advance(newSize);
				}

			rangeMap.AddRange(new CilInsertDataRange(oldTableInfo.TableAddress.Offset, newData));
		}

		private void removeOldTable(CilTableColumnSet tableToRebuild, CilRangeMap rangeMap)
		{
			var oldTableInfo = _sourceTableStructure.TableInfo[(int)tableToRebuild.TableId];
			// The removed length is the source row count times the source row size.
			rangeMap.AddRange(new CilRemoveDataRange(oldTableInfo.TableAddress.Offset, oldTableInfo.NumberOfRows * oldTableInfo.SizePerRowInBytes));			
		}
	}
}
