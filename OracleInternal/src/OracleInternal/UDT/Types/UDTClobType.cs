/*
 * Describes a CLOB or NCLOB attribute of a user-defined type and converts between its pickled
 * image, client values and the LOB instances used for writing. CreateFromTDS parses the
 * descriptor, then applies a character form supplied by the caller, which decides the reported
 * type name. GetCustomValue reads the LOB through a UDTPickleClobInst as char[], char?[], string,
 * capped JSON text or OracleClob. GetOracleValue wraps client values in a UDTClobInst.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.UDT.Common;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
    internal class UDTClobType : UDTBuiltInType
    {
        /// <summary>
        /// Set only through SetCharForm, not read from the TDS stream; IsNChar compares it to
        /// SQLCS_NCHAR.
        /// </summary>
        int m_charForm;

        internal static UDTClobType CreateFromTDS(OracleConnection conn, int charForm, int index,
            UDTTDSReader tds)
        {
            UDTClobType clobType = new UDTClobType();
            clobType.ParseTypeInfo(conn, index, tds);
            // The form comes from the caller, and SetCharForm runs after parsing, so the CLOB or
            // NCLOB name it assigns is the one left on the type.
            clobType.SetCharForm(charForm);
            return clobType;
        }

        private UDTClobType() : base(UDTDbType.Clob) { }

        internal override bool MightHasResource { get { return true; } }

        internal void SetCharForm(int charForm)
        {
            m_charForm = charForm;
            if (IsNChar())
                m_typeName = UDTDbType.NClob.ToString();
            else
                m_typeName = UDTDbType.Clob.ToString();
        }

        internal bool IsNChar()
        {
            return m_charForm == TTCUtdtXXXtp.SQLCS_NCHAR;
        }

        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
        {
            // A passed instance is reinitialized in place and must already be a UDTPickleClobInst.
            if (pickleInst != null)
            {
                ((UDTPickleClobInst)pickleInst).Initialize(udtImageReader);
                return pickleInst;
            }
            else return UDTPickleClobInst.CreateClobInst(conn, this, udtImageReader);
        }
        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            if (pickleInst != null)
            {
                ((UDTPickleClobInst)pickleInst).Initialize(udtImageReader, lenFlags);
                return pickleInst;
            }
            else return UDTPickleClobInst.CreateClobInst(conn, this, udtImageReader, lenFlags);
        }
        internal override IUDTCustomInst CreateAttrInstance(OracleConnection conn,
            int attrIndex, object attrValue, object udtStatusArray)
        {
            // Null custom values produce no instance; others go through the two-argument
            // GetOracleValue overload and are cast to IUDTCustomInst.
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
            else return new UDTPickleClobInst(this);
        }
        internal override Object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode,
            IUDTPickleInst udtInst)
        {
            UDTPickleClobInst clobInst = (UDTPickleClobInst)udtInst;
            Object customValue = null;

            switch (customTypeCode)
            {
                case CustomTypeCode.Chars:
                case CustomTypeCode.CharsNullable:
                    // Both char codes first read the whole CLOB as a string; CharsNullable then
                    // turns the array into char?[].
                    customValue = clobInst.GetString(conn).ToCharArray();
                    if (customTypeCode == CustomTypeCode.CharsNullable)
                        customValue = ConvertCharsToNullableChars((char[])customValue);
                    break;
                case CustomTypeCode.String:
                    customValue = clobInst.GetString(conn);
                    break;
                case CustomTypeCode.UdtJsonVal:
                    // JSON output reads under the UDTInst.MaxJsonLength cap; unlisted codes return
                    // null.
                    customValue = clobInst.GetString(conn, UDTInst.MaxJsonLength);
                    break;
                case CustomTypeCode.OracleClob:
                    customValue = clobInst.GetOracleClob(conn);
                    break;
            }
            return customValue;
        }

        internal override Object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode,
            Object customValue)
        {
            UDTClobInst clobInst = null;

            switch (customTypeCode)
            {
                case CustomTypeCode.Chars:
                case CustomTypeCode.CharsNullable:

                    // A char?[] is converted to char[] first so both codes share the cast below.
                    if (customValue is char?[])
                    {
                        customValue = ConvertNullableCharsToChars((char?[])customValue);
                    }
                    clobInst = UDTClobInst.CreateClobInst(conn, this,
                        (char[])customValue);
                    break;
                case CustomTypeCode.String:
                    clobInst = UDTClobInst.CreateClobInst(conn, this, ((String)customValue).ToCharArray());
                    break;
                case CustomTypeCode.OracleClob:
                    // A null reference, a non-OracleClob value or an OracleClob whose IsNull is
                    // true all leave clobInst null.
                    OracleClob oraClob = customValue as OracleClob;
                    if (oraClob != null && !oraClob.IsNull)
                    {
                        clobInst = UDTClobInst.CreateClobInst(conn, this, oraClob);
                    }
                    break;
            }
            return clobInst;
        }
    }
}
