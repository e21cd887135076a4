/*
 * Turns user-defined-type column data into custom .NET objects or JSON strings. Input comes either
 * from the segment list and length stored for a row, or from re-scanning a value through a
 * DataUnmarshaller into m_colDataSegments. Both paths build a cached pickle reader over the
 * segments, resolve a cached UDT instance from it, and then convert that instance. One reader, one
 * instance and one JSON writer with its stream are reused across calls. ReleaseUDT frees them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.ServiceObjects;
using OracleInternal.UDT.Common;
using OracleInternal.UDT.Types;
using System.Text.Json;

namespace OracleInternal.TTC.Accessors
{
	internal class TTCUdtAccessor : TTCNamedTypeAccessor
	{
		// This is used for caching the temporary reader (buffer).
		UDTPickleContextReader m_imageReader;

		// Cached instance - reused if the destination object exists.
		IUDTPickleNamedInst m_cacheUdtInst;

		// For 23c JSON support
		Utf8JsonWriter m_jsonWriter;
		MemoryStream m_jsonStream;

		/// <summary>
		/// Copied onto object and built-in-bytes instances before each conversion.
		/// </summary>
		internal bool m_bSuppressGetDecimalInvalidCastException = false;

		internal TTCUdtAccessor(ColumnDescribeInfo colMetaData, MarshallingEngine marshallingEngine,
												bool bForBind)
			: base(colMetaData, marshallingEngine, bForBind)
		{
			
		}

		IUDTPickleNamedInst GetUDTInst(OracleConnection conn, UDTNamedType udtType, UDTPickleContextReader imageReader,
				bool bForBind = false)
		{
			// The previous instance is passed back in so the type can reuse it for the new image.
			m_cacheUdtInst = udtType.CreateUDTInstance(conn, m_cacheUdtInst, imageReader);
			return m_cacheUdtInst;
		}

		UDTPickleContextReader GetUDTReader(List<ArraySegment<byte>> dataSegments, int length)
		{
			// If it's the first time, create the instance for data reading.
			if (m_imageReader == null)
			{
				m_imageReader = UDTPickleContextReader.CreateUDTPickleReader(dataSegments, length);
			}
			else
			{
				((UDTPickleSegmentsReader)m_imageReader).Initialize(dataSegments, length);
			}

			return m_imageReader;
		}

		private Utf8JsonWriter GetJsonWriter()
		{
			if (m_jsonWriter == null)
			{
				var o = new JsonWriterOptions()
				{
					SkipValidation = true
				};

				m_jsonStream = new System.IO.MemoryStream();
				m_jsonWriter = new Utf8JsonWriter(m_jsonStream, o);
			}
			else
			{
				// Truncating the stream and resetting the writer keeps earlier JSON out of the new
				// result.
				m_jsonStream.SetLength(0);
				m_jsonWriter.Reset(m_jsonStream);
			}

			return m_jsonWriter;
		}

		object GetCustomObject(OracleConnection conn, UDTNamedType udtType, UDTPickleContextReader imageReader,
					 bool bFromBind = false)
		{
			IUDTPickleNamedInst udtInst = null;
			// Resolve the instance
			udtInst = GetUDTInst(conn, udtType, imageReader, bFromBind);
			if (udtInst is UDTPickleObjectInst udtObjectInst)
			{
				udtObjectInst.m_bSuppressGetDecimalInvalidCastException = m_bSuppressGetDecimalInvalidCastException;
			}
			else if(udtInst is UDTPickleBuiltInBytesInst udtBuiltIngBytesInst)
			{
				udtBuiltIngBytesInst.m_bSuppressGetDecimalInvalidCastException = m_bSuppressGetDecimalInvalidCastException;
			}
			// Convert udt to custom object...
			object retVal = udtInst.GetCustomValue(conn);
			// Bind-path conversions release the instance's resources right after the value is
			// produced.
			if (bFromBind)
			{
				udtInst.ReleaseResource();
			}

			return retVal;
		}

		string GetUDTJsonString(OracleConnection conn, UDTNamedType udtType, UDTPickleContextReader imageReader,
					 bool bFromBind = false)
		{
			IUDTPickleNamedInst udtInst = null;
			// Resolve the instance
			udtInst = GetUDTInst(conn, udtType, imageReader, bFromBind);

			// Convert udt to json string...
			var writer = GetJsonWriter();
			udtInst.WriteUDTJson(conn, writer);
			// The writer buffers output, so it must be flushed before the stream bytes are read.
			writer.Flush();

			string retVal = System.Text.Encoding.UTF8.GetString(m_jsonStream.ToArray());

			if (bFromBind)
			{
				udtInst.ReleaseResource();

				// Clean up the buffer
				if (m_jsonWriter != null)
				{
					m_jsonWriter.Dispose();
					m_jsonWriter = null;
				}

				if (m_jsonStream != null)
				{
					m_jsonStream.Dispose();
					m_jsonStream = null;
				}
			}

			return retVal;
		}

		internal  object GetCustomObject(OracleConnection conn, UDTNamedType udtType,
							  DataUnmarshaller dataUnmarshaller, int currentRow, int columnIndex)
		{
			try
			{
				// Scan-only on the whole data
				int bytesProcessed = 0;
				dataUnmarshaller.StartAccumulatingColumnData(currentRow, columnIndex, m_colDataSegments);
				// Consumes the whole value and sets bytesProcessed to its total length, which
				// bounds the reader.
				dataUnmarshaller.UnmarshalCLR_ScanOnly(MaxLength, ref bytesProcessed);

				// Unmarshal the data
				UDTPickleContextReader udtImageReader = null;
				try { 
					udtImageReader = GetUDTReader(m_colDataSegments, bytesProcessed);
					return GetCustomObject(conn, udtType, udtImageReader);
				}
				finally
				{
					if (udtImageReader != null)
						udtImageReader.ReleaseResource();
				}
			}
			finally
			{
				// Always cleared so the next column starts with an empty segment list.
				m_colDataSegments.Clear();
				dataUnmarshaller.m_bAccumulateByteSegments = false;
				dataUnmarshaller.m_dataSegments = null;
			}
		}

		internal string GetUDTJsonString(OracleConnection conn, UDTNamedType udtType,
					  DataUnmarshaller dataUnmarshaller, int currentRow, int columnIndex)
		{
			try
			{
				// Scan-only on the whole data
				int bytesProcessed = 0;
				dataUnmarshaller.StartAccumulatingColumnData(currentRow, columnIndex, m_colDataSegments);
				dataUnmarshaller.UnmarshalCLR_ScanOnly(MaxLength, ref bytesProcessed);

				// Unmarshal the data
				UDTPickleContextReader udtImageReader = null;
				try
				{
					udtImageReader = GetUDTReader(m_colDataSegments, bytesProcessed);
					return GetUDTJsonString(conn, udtType, udtImageReader);
				}
				finally
				{
					if (udtImageReader != null)
						udtImageReader.ReleaseResource();
				}
			}
			finally
			{
				m_colDataSegments.Clear();
				dataUnmarshaller.m_bAccumulateByteSegments = false;
				dataUnmarshaller.m_dataSegments = null;
			}
		}

		internal object GetCustomObject(OracleConnection conn, UDTNamedType udtType, int currentRow)
		{
			// Get the total length of the current row and data segments
			int nTotalLength = m_totalLengthOfData[currentRow];
			List<ArraySegment<byte>> dataSegments = m_RowDataSegments[currentRow];
			UDTPickleContextReader udtImageReader = null;

			// Unmarshal the data
			try
			{
				udtImageReader = GetUDTReader(dataSegments, nTotalLength);
				// m_imageReader is the same object GetUDTReader just returned; passing true
				// releases instance resources after conversion.
				return GetCustomObject(conn, udtType, m_imageReader, true);
			}
			finally
			{
				if (udtImageReader != null)
					udtImageReader.ReleaseResource();
			}
		}

		internal object GetUDTJsonString(OracleConnection conn, UDTNamedType udtType, int currentRow)
		{
			// Get the total length of the current row and data segments
			int nTotalLength = m_totalLengthOfData[currentRow];
			List<ArraySegment<byte>> dataSegments = m_RowDataSegments[currentRow];
			UDTPickleContextReader udtImageReader = null;

			// Unmarshal the data
			try
			{
				udtImageReader = GetUDTReader(dataSegments, nTotalLength);
				// Returns the JSON text typed as object.
				return GetUDTJsonString(conn, udtType, m_imageReader, true);
			}
			finally
			{
				if (udtImageReader != null)
					udtImageReader.ReleaseResource();
			}
		}
		//--------------------------------------------------------------

		// Release UDT resources (that are held inside the cached Udt)
		internal void ReleaseUDT(bool bClose)
		{
			if (m_cacheUdtInst != null)
			{
				m_cacheUdtInst.ReleaseResource();
			}

			if (m_jsonWriter != null)
			{
				// Reset without arguments clears writer state but keeps the stream for reuse; only
				// a close disposes both.
				m_jsonWriter.Reset();
			}

			// On Close()
			if (bClose)
			{
				// Clean up the buffer
				if (m_jsonWriter != null)
				{
					m_jsonWriter.Dispose();
					m_jsonWriter = null;
				}

				if (m_jsonStream != null)
				{
					m_jsonStream.Dispose();
					m_jsonStream = null;
				}
			}

		}
	} // end of class
}
