/*
 * Maps the BLOB attribute type of a user-defined type between its pickled image and client values.
 * CreateFromTDS builds the type from a TDS type descriptor. The CreateAttrInstance overloads then
 * produce a pickle instance for each attribute while reading, reusing a passed instance when one
 * is given. GetCustomValue turns a pickle instance into byte[], byte?[], capped JSON bytes or an
 * OracleBlob, and WriteJson emits those capped bytes as Base64. GetOracleValue goes the other way,
 * wrapping client values in a UDTBlobInst for writing.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.UDT.Common;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
    internal class UDTBlobType : UDTBuiltInType
    {
        /// <summary>
        /// Computed once from the enum member's name and handed to the base constructor, so every
        /// instance shares the same type name.
        /// </summary>
        static private readonly string TypeName = UDTDbType.Blob.ToString();
        internal static UDTBlobType CreateFromTDS(OracleConnection conn, int index, UDTTDSReader tds)
        {
            UDTBlobType blobType = new UDTBlobType();
            // The constructor is private, so this factory is the way to get an instance, and the
            // type info is parsed from the TDS stream before the instance is returned.
            blobType.ParseTypeInfo(conn, index, tds);
            return blobType;
        }

        private UDTBlobType() : base(UDTDbType.Blob, TypeName) { }

        internal override bool MightHasResource { get { return true; } }
        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
        {
            // An existing instance is reinitialized from the image reader rather than replaced; it
            // must already be a UDTPickleBlobInst or the cast throws.
            if (pickleInst != null)
            {
                ((UDTPickleBlobInst)pickleInst).Initialize(udtImageReader);
                return pickleInst;
            }
            else return UDTPickleBlobInst.CreateBlobInst(conn, this, udtImageReader);
        }

        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            if (pickleInst != null)
            {
                ((UDTPickleBlobInst)pickleInst).Initialize(udtImageReader, lenFlags);
                return pickleInst;
            }
            else return UDTPickleBlobInst.CreateBlobInst(conn, this, udtImageReader, lenFlags);
        }

        internal override IUDTCustomInst CreateAttrInstance(OracleConnection conn,
            int attrIndex, object attrValue, object udtStatusArray)
        {
            // A null custom value yields no instance; otherwise the value goes through the
            // two-argument GetOracleValue overload and its result is cast to IUDTCustomInst.
            if (IsNullCustomValue(conn, attrIndex, attrValue, udtStatusArray)) return null;
            else return (IUDTCustomInst)GetOracleValue(conn, attrValue);
        }

        internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
        {
            if (pickleInst != null)
            {
                pickleInst.InitializePickleNull();
                return pickleInst;
            }
            else return new UDTPickleBlobInst(this);
        }

        internal override Object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode,
            IUDTPickleInst udtInst)
        {
            Object customValue = null;

            switch (customTypeCode)
            {
                case CustomTypeCode.Bytes:
                case CustomTypeCode.BytesNullable:
                    customValue = ((UDTPickleBlobInst)udtInst).GetBytes(conn);
                    // BytesNullable reads the same bytes and converts them to a byte?[]
                    // afterwards.
                    if (customTypeCode == CustomTypeCode.BytesNullable)
                        customValue = ConvertBytesToNullableBytes((byte[])customValue);

                    break;
                case CustomTypeCode.UdtJsonVal:
                    // JSON output reads the bytes under the UDTInst.MaxJsonLength cap; codes not
                    // listed here leave the result null.
                    customValue = ((UDTPickleBlobInst)udtInst).GetBytes(conn, UDTInst.MaxJsonLength);
                    break;
                case CustomTypeCode.OracleBlob:
                    customValue = ((UDTPickleBlobInst)udtInst).GetOracleBlob(conn);
                    break;
            }

            return customValue;
        }

        internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
        {
            // Both WriteJson overloads use the bytes read under the MaxJsonLength cap, not the
            // uncapped Bytes path.
            var val = (byte[])GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
            writer.WriteBase64String(name, val);
        }

        internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
        {
            var val = (byte[])GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
            writer.WriteBase64StringValue(val);
        }

        internal override Object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode, Object customValue)
        {
            UDTBlobInst blobInst = null;

            switch (customTypeCode)
            {
                case CustomTypeCode.Bytes:
                case CustomTypeCode.BytesNullable:

                    // Either code accepts a byte?[] as well as a byte[]; a nullable array is
                    // converted first so the cast below succeeds.
                    if (customValue is byte?[])  // Bytes?
                    {
                        customValue = ConvertNullableBytesToBytes((byte?[])customValue);
                    }
                    blobInst = UDTBlobInst.CreateBlobInst(conn, this,
                          (byte[])customValue);
                    break;
                case CustomTypeCode.OracleBlob:
                    // A value that is not an OracleBlob, including null, leaves blobInst null; so
                    // does any code not handled here.
                    if (customValue is OracleBlob)
                    {
                        blobInst = UDTBlobInst.CreateBlobInst(conn, this,
                              (OracleBlob)customValue);
                    }
                    break;
            }

            return blobInst;
        }
    }
}
