/*
 * Accessor for REF columns that reads row data in scan-only mode, recording the byte segments and
 * length of each value instead of decoding it. Row reading goes through UnmarshalOneRow or
 * UnmarshalColumnData, which have matching sync and async versions. GetByteRepresentation later
 * re-scans a value through a DataUnmarshaller and copies it into a byte array. A value starts with
 * a length byte. Either that byte is a direct length, or it equals C1.CHUNK and a sequence of
 * length-prefixed chunks follows, ending at a non-positive length.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.ServiceObjects;
using OracleInternal.UDT.Common;

namespace OracleInternal.TTC.Accessors
{
	internal class TTCRefAccessor : Accessor
	{
		internal const int MAXLENGTH = 4000;

		/// <summary>
		/// Full SQL type name built from the schema and type names in the column describe info.
		/// </summary>
		internal string m_typeName;

		internal TTCRefAccessor(ColumnDescribeInfo colMetaData, MarshallingEngine marshallingEngine, bool bForBind)
			: base(colMetaData, marshallingEngine, bForBind)
		{
			m_typeName = UDTSQLName.GetFullTypeName(colMetaData.m_udtSchemaName, colMetaData.m_udtTypeName);
		}

		internal override byte[] GetByteRepresentation(DataUnmarshaller dataUnmarshaller, int currentRow, int columnIndex)
		{
			byte[] b = null;
			int bytesUnmarshalled = 0;

			try
			{
				dataUnmarshaller.StartAccumulatingColumnData(currentRow, columnIndex, m_colDataSegments);
				bytesUnmarshalled = UnmarshalCLRForRef_ScanOnly(dataUnmarshaller, currentRow, columnIndex);

				// A zero-length value yields null rather than an empty array.
				if (bytesUnmarshalled > 0)
				{
					b = new byte[bytesUnmarshalled];
					CopyDataToUserBuffer(m_colDataSegments, 0, b, 0, bytesUnmarshalled);
				}
			}
			finally
			{
				// Reset even on failure so the unmarshaller stops collecting segments into this
				// accessor's list.
				m_colDataSegments.Clear();
				dataUnmarshaller.m_bAccumulateByteSegments = false;
				dataUnmarshaller.m_dataSegments            = null;
			}

			return b;
		}

		internal override void UnmarshalColumnData(bool bAsync = false)
		{
			// We should have read/skipped the bytes correctly while reading the row data.
			if (!m_bNullByDescribe)
			{
				try
				{
					// These flags make the buffer reader record where this column's data begins
					// while the bytes are consumed.
					m_marshallingEngine.m_oraBufRdr.m_bParsingColumnData       = true;
					m_marshallingEngine.m_oraBufRdr.m_bMarkStartOffsetForColData = true;

					short bytes = (byte) m_marshallingEngine.UnmarshalUB1(bAsync);
					if (bytes < 0)
						throw new Exception("TTC Error");

					if (!m_marshallingEngine.EscapeSequenceNull(bytes))
					{
						UnmarshalCLRForRef_ScanOnly(m_marshallingEngine, bytes, bAsync);
					}
					else
					{
						// A null value is marked with start offset -1.
						m_marshallingEngine.m_oraBufRdr.
						m_colDataStartOffset[m_marshallingEngine.m_oraBufRdr.m_colDataStartOffsetIndexToUpdate] =
						-1;
					}
				}
				finally
				{
					m_marshallingEngine.m_oraBufRdr.m_bMarkStartOffsetForColData = false;
					m_marshallingEngine.m_oraBufRdr.m_bParsingColumnData         = false;
				}
			}
			else
			{
				m_marshallingEngine.m_oraBufRdr.
				m_colDataStartOffset[m_marshallingEngine.m_oraBufRdr.m_colDataStartOffsetIndexToUpdate] = -1;
			}

			// Advanced on every path, null or not, so the row counter stays aligned with the rows
			// read.
			m_lastRowProcessed++;

		}


		internal override async System.Threading.Tasks.ValueTask UnmarshalColumnDataAsync(bool bAsync = false)
		{
			// We should have read/skipped the bytes correctly while reading the row data.
			if (!m_bNullByDescribe)
			{
				try
				{
					m_marshallingEngine.m_oraBufRdr.m_bParsingColumnData = true;
					m_marshallingEngine.m_oraBufRdr.m_bMarkStartOffsetForColData = true;

					short bytes = (byte)await m_marshallingEngine.UnmarshalUB1Async(bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
					if (bytes < 0)
						throw new Exception("TTC Error");

					if (!m_marshallingEngine.EscapeSequenceNull(bytes))
					{
						await UnmarshalCLRForRef_ScanOnlyAsync(m_marshallingEngine, bytes, bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
					}
					else
					{
						m_marshallingEngine.m_oraBufRdr.
						m_colDataStartOffset[m_marshallingEngine.m_oraBufRdr.m_colDataStartOffsetIndexToUpdate] = -1;
					}
				}
				finally
				{
					m_marshallingEngine.m_oraBufRdr.m_bMarkStartOffsetForColData = false;
					m_marshallingEngine.m_oraBufRdr.m_bParsingColumnData = false;
				}
			}
			else
			{
				m_marshallingEngine.m_oraBufRdr.
				m_colDataStartOffset[m_marshallingEngine.m_oraBufRdr.m_colDataStartOffsetIndexToUpdate] = -1;
			}

			m_lastRowProcessed++;

		}

		internal override bool UnmarshalOneRow(bool bAsync = false)
		{
			int length = 0;
			bool bUsingNewList = true;
			try
			{
				// The return value tells whether this row gets a new slot at the end of the lists
				// or overwrites the existing slot at m_lastRowProcessed.
				bUsingNewList = m_marshallingEngine.m_oraBufRdr.StartAccumulatingColumnData(m_RowDataSegments, m_lastRowProcessed);

				short bytes = (byte) m_marshallingEngine.UnmarshalUB1(bAsync);
				if (bytes < 0)
					throw new Exception("TTC Error");

				if (!m_marshallingEngine.EscapeSequenceNull(bytes))
					length = UnmarshalCLRForRef_ScanOnly(m_marshallingEngine, bytes, bAsync);
			}
			finally
			{
				if (m_bForBind)
				{
					// For binds, the indicator is processed with the null flag set when no bytes
					// were read; a result of -1 forces the stored length to 0.
					int tmp = m_marshallingEngine.ProcessIndicator(
					  length <= 0, length, bAsync);

					// if there is an error (tmp == -1)
					if (tmp == -1)
						// set it back to 0
						length = 0;
				}

				// Runs in finally, so even when reading throws, the row still gets a segment list
				// and length, and the counter advances.
				if (bUsingNewList)
				{
					m_RowDataSegments.Add(m_marshallingEngine.m_oraBufRdr.m_dataSegments);
					m_totalLengthOfData.Add(length);
				}
				else
				{
					m_RowDataSegments[m_lastRowProcessed]   = m_marshallingEngine.m_oraBufRdr.m_dataSegments;
					m_totalLengthOfData[m_lastRowProcessed] = length;
				}

				// Turn OFF the accumulation of column data
				m_marshallingEngine.m_oraBufRdr.StopAccumulatingColumnData();

				m_lastRowProcessed++;
			}

			// Always false.
			return false;
		}

		internal override async System.Threading.Tasks.ValueTask<bool> UnmarshalOneRowAsync(bool bAsync = false)
		{
			int length = 0;
			bool bUsingNewList = true;
			try
			{
				bUsingNewList = m_marshallingEngine.m_oraBufRdr.StartAccumulatingColumnData(m_RowDataSegments, m_lastRowProcessed);

				short bytes = (byte)await m_marshallingEngine.UnmarshalUB1Async(bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
				if (bytes < 0)
					throw new Exception("TTC Error");

				if (!m_marshallingEngine.EscapeSequenceNull(bytes))
					length = await UnmarshalCLRForRef_ScanOnlyAsync(m_marshallingEngine, bytes, bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
			}
			finally
			{
				if (m_bForBind)
				{
					int tmp = await m_marshallingEngine.ProcessIndicatorAsync((
						 length <= 0), length, bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);

					// if there is an error (tmp == -1)
					if ( -1 == tmp)
						// set it back to 0
						length = 0;
				}

				if (bUsingNewList)
				{
					m_RowDataSegments.Add(m_marshallingEngine.m_oraBufRdr.m_dataSegments);
					m_totalLengthOfData.Add(length);
				}
				else
				{
					m_RowDataSegments[m_lastRowProcessed] = m_marshallingEngine.m_oraBufRdr.m_dataSegments;
					m_totalLengthOfData[m_lastRowProcessed] = length;
				}

				// Turn OFF the accumulation of column data
				m_marshallingEngine.m_oraBufRdr.StopAccumulatingColumnData();

				m_lastRowProcessed++;
			}

			return false;
		}

		/**
		 * This function just "unmarshals" the input and throws it away. We do this because we don't need
		 * the data locally. Instead, the data will be "unmarshalled" when only those calls that use 
		 * the data are made. The throw-away is implemented SPECIFICALLY for unmarshalling. 
		 */
		private int UnmarshalCLRForRef_ScanOnly(MarshallingEngine mEngine, short firstByteLength, bool bAsync = false)
		{
			// Example: a first byte of 5 scans 5 bytes and returns 5; a chunk marker followed by
			// lengths 3, 4 and 0 scans two chunks and returns 7.
			int i = firstByteLength;
			int totalLen = 0;

			if (i == C1.CHUNK)
			{
				// Chunked data: every chunk is preceded by its length, a zero length ends the data
				i = mEngine.m_bUseBigCLRChunks ? mEngine.UnmarshalSB4(bAsync) : mEngine.UnmarshalUB1(bAsync);
				while (i > 0)
				{
					// With small chunks and server conversion, a length equal to the marker is
					// neither counted nor scanned.
					if (i != C1.CHUNK || mEngine.m_bUseBigCLRChunks || !mEngine.m_typeRepresentation.IsServerConversion)
					{
						totalLen += i;
						mEngine.UnmarshalBuffer_ScanOnly(i, bAsync); // i = length of the chunk...
					}

					i = mEngine.m_bUseBigCLRChunks ? mEngine.UnmarshalSB4(bAsync) : mEngine.UnmarshalUB1(bAsync);
				}
			}
			else
			{
				totalLen = i;
				mEngine.UnmarshalBuffer_ScanOnly(totalLen, bAsync);
			}

			return totalLen;
		}

		/// <summary>
		/// Async twin of the scan above with the same chunk rules and result.
		/// </summary>
		private async System.Threading.Tasks.ValueTask<int> UnmarshalCLRForRef_ScanOnlyAsync(MarshallingEngine mEngine, short firstByteLength, bool bAsync = false)
		{
			int k = firstByteLength;
			int totalLen = 0;

			if (k == C1.CHUNK)
			{
				k = mEngine.m_bUseBigCLRChunks
					? await mEngine.UnmarshalSB4Async(bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait)
					: await mEngine.UnmarshalUB1Async(bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
				while (k > 0)
				{
					if (k != C1.CHUNK || mEngine.m_bUseBigCLRChunks || !mEngine.m_typeRepresentation.IsServerConversion)
					{
						totalLen += k;
						await mEngine.UnmarshalBuffer_ScanOnlyAsync(k, bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
					}

					k = mEngine.m_bUseBigCLRChunks
						? await mEngine.UnmarshalSB4Async(bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait)
						: await mEngine.UnmarshalUB1Async(bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
				}
			}
			else
			{
				totalLen = k;
				await mEngine.UnmarshalBuffer_ScanOnlyAsync(totalLen, bAsync).ConfigureAwait(OracleConfiguration.bConfigureAwait);
			}

			return totalLen;
		}


		private int UnmarshalCLRForRef_ScanOnly(DataUnmarshaller dataUnmarshaller, int currentRow, int columnIndex)
		{
			// Unlike the overload above, this reads the first length byte itself instead of
			// receiving it.
			int i       = dataUnmarshaller.UnmarshalUB1();
			int totalLen = 0;

			if (i == C1.CHUNK)
			{
				// Chunked data: every chunk is preceded by its length, a zero length ends the data
				i = dataUnmarshaller.m_bUseBigCLRChunks
					  ? dataUnmarshaller.UnmarshalSB4()
					  : dataUnmarshaller.UnmarshalUB1();
				while (i > 0)
				{
					// This marker check reads the accessor's marshalling engine flags and
					// ConversionRequired, not the unmarshaller's.
					if (i != C1.CHUNK || m_marshallingEngine.m_bUseBigCLRChunks || !m_marshallingEngine.m_typeRepresentation.ConversionRequired)
					{
						totalLen += i;
						dataUnmarshaller.UnmarshalBuffer_ScanOnly(i); // i = length of the chunk...
					}

					i =
						dataUnmarshaller.m_bUseBigCLRChunks
						  ? dataUnmarshaller.UnmarshalSB4()
						  : dataUnmarshaller.UnmarshalUB1();
				}
			}
			else
			{
				totalLen = i;
				dataUnmarshaller.UnmarshalBuffer_ScanOnly(totalLen);
			}

			return totalLen;
		}
	}
}
