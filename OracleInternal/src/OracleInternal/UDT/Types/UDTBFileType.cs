/*
 * Handles BFILE attributes of user-defined types, whose pickled form is a locator and not the file
 * contents. GetCustomValue either wraps the locator in an OracleBFile or opens the file through
 * the connection, reads its bytes and closes it again. The two WriteJson overloads emit those
 * bytes as Base64. GetOracleValue accepts only an OracleBFile on the same connection and returns
 * its locator bytes, opening the file briefly if no locator exists yet.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.ServiceObjects;
using OracleInternal.UDT.Common;
using Utf8JsonWriter = System.Text.Json.Utf8JsonWriter;
namespace OracleInternal.UDT.Types
{
  internal class UDTBFileType : UDTBuiltInType
  {
    static readonly string TypeName = UDTDbType.BFile.ToString();

    internal static UDTBFileType CreateFromTDS(OracleConnection conn, int index,
      UDTTDSReader tds)
    {

      UDTBFileType bFileType = new UDTBFileType();

      bFileType.ParseTypeInfo(conn, index, tds);

      return bFileType;
    }

    private UDTBFileType() : base(UDTDbType.BFile, TypeName)
    {
    }

    /// <summary>
    /// Always true, because reading a value of this type opens and closes a server file through the
    /// connection.
    /// </summary>
    internal override bool MightHasResource 
    {
      get { return true; }
    }

    internal override object GetCustomValue(OracleConnection conn,
CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
      byte[] bytes = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;
      object customValue = null;

      switch (customTypeCode)
      {
        case CustomTypeCode.Bytes:
        case CustomTypeCode.BytesNullable:
        case CustomTypeCode.UdtJsonVal:
          {
            // A null locator leaves customValue null for all three byte codes, and no file is
            // opened.
            if (bytes != null)
            {
              OracleBFileImpl bFileImpl = new OracleBFileImpl(conn.m_oracleConnectionImpl, bytes);
              // The file is opened before the try, so the CloseFile in the finally runs only after
              // a successful open, and it still runs if GetLength or Read throws.
              bFileImpl.OpenFile(null);

              try
              {
                // Only the JSON path is capped. A file longer than UDTInst.MaxJsonLength gives
                // only its leading MaxJsonLength bytes to JSON output, while Bytes and
                // BytesNullable read the whole file.
                long length = bFileImpl.GetLength(null, false);

                // Cap LOB length to MaxJsonLength
                if (customTypeCode == CustomTypeCode.UdtJsonVal
                  && length > UDTInst.MaxJsonLength)
                  length = UDTInst.MaxJsonLength;

                byte[] value = new byte[length];
                // Read gets the newly allocated array as its output buffer and is asked for length
                // bytes, starting at position 1 of the file and written at buffer offset 0; that
                // same array becomes the result.
                OracleBFileImpl.OBFRead_RefAndOutParamArgCtx argCtx = new OracleBFileImpl.OBFRead_RefAndOutParamArgCtx(null);
                argCtx.m_outBuffer = value;
                argCtx = bFileImpl.Read(1, length, 0, argCtx, false, null);

                customValue = value;
              }
              finally
              {
                bFileImpl.CloseFile(null, false);
              }

              if (customTypeCode == CustomTypeCode.BytesNullable)
                customValue = ConvertBytesToNullableBytes((byte[])customValue);
            }
            break;
          }
        case CustomTypeCode.OracleBFile:
          {
            // Wraps the locator without reading the file.
            customValue = new OracleBFile(conn, bytes);
            break;
          }
      }

      return customValue;
    }

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name,
      IUDTPickleInst udtInst)
    {

      byte[] dValue =
        (byte[])GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteBase64String(name, dValue);
    }

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer,
      IUDTPickleInst udtInst)
    {

      byte[] dValue =
        (byte[])GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteBase64StringValue(dValue);
    }

    internal override object GetOracleValue(OracleConnection conn,
      CustomTypeCode customTypeCode, object customValue)
    {
      byte[] oraBFile = null;

      switch (customTypeCode)
      {
        case CustomTypeCode.Bytes:
        case CustomTypeCode.BytesNullable:
          {
            // Plain byte arrays are rejected for BFILE. The message names the type code and the
            // runtime type, so customValue must be non-null here.
            throw new ArgumentException(
              OracleStringResourceManager.GetErrorMesg(
                50073, 
                  customTypeCode.ToString() + " of '" +
                  customValue.GetType().FullName + "'", "'BFILE'"));
          }
        case CustomTypeCode.OracleBFile:
          {
            // Anything that is not an OracleBFile, including null, leaves the result null.
            OracleBFile oraclebfile = customValue as OracleBFile;

            if (oraclebfile != null)
            {
              // The check compares internal connection objects, so two OracleConnection wrappers
              // over the same underlying connection pass.
              if (oraclebfile.m_connection.m_oracleConnectionImpl != conn.m_oracleConnectionImpl)
                throw new InvalidOperationException(
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_DIFFERENT_CONNECTIONS));

              oraBFile = oraclebfile.GetLobLocator();
              // If no locator exists and the file is already open, the result stays null.
              // Otherwise the file is opened only to obtain a locator, and the finally block
              // closes it again even if GetLobLocator throws.
              if ((oraBFile == null) &&
                !oraclebfile.IsOpen) // not open file and no lob file -> treat it as a null
              {
                try
                {
                  oraclebfile.OpenFileInternal(null);
                  oraBFile = oraclebfile.GetLobLocator();
                }
                finally
                {
                  oraclebfile.CloseFileInternal(null);
                }
              }
            }
            break;
          }
      }

      return oraBFile;
    }
  }
}
