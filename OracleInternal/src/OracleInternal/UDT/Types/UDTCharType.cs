/*
 * Describes a CHAR or VARCHAR2 attribute of a user-defined type, switching the type code to the
 * national variants when the TDS descriptor says so. ParseTypeInfo reads the maximum length, form
 * byte and charset id after the base fields, then sets the type code and display name. From then
 * on, the stored form decides whether each conversion uses the national or the database charset
 * converter of the connection's marshalling engine. GetCustomValue decodes a pickled segment into
 * char[], char?[], string or OracleString. GetOracleValue encodes client values back to bytes,
 * cutting input to the declared maximum length.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.I18N;
using OracleInternal.UDT.Common;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
    internal class UDTCharType : UDTBuiltInType
    {
        /// <summary>
        /// Charset form with the high bit stripped; compared against SQLCS_NCHAR to pick the
        /// converter.
        /// </summary>
        private short m_charForm = 0;
        /// <summary>
        /// Holds only the high bit of the form byte, so it is either 0 or 0x80; here it feeds only
        /// the type name.
        /// </summary>
        private short m_charSemantic;
        private int m_charset = 0;
        /// <summary>
        /// Declared maximum length read from TDS; GetOracleValue truncates char and string input to
        /// this many characters.
        /// </summary>
        private int m_length = 0;

        internal static UDTCharType CreateFromTDS(OracleConnection conn, UDTDbType typeCode,
            int index, UDTTDSReader tds)
        {
            UDTCharType charType = new UDTCharType(typeCode);
            charType.ParseTypeInfo(conn, index, tds);
            return charType;
        }

        internal UDTCharType(UDTDbType typecode) : base(typecode) { }

        internal override void ParseTypeInfo(OracleConnection conn, int index, UDTTDSReader tdsReader)
        {
            // Base fields are parsed first; the reads below must follow in this order: a UB2
            // length, one form byte, then a UB2 charset id.
            base.ParseTypeInfo(conn, index, tdsReader);

            try
            {
                m_length = tdsReader.ReadUB2();                 // maximum length
                m_charForm = tdsReader.ReadByte();                    // charset form
                // One byte carries two values: for a form byte of 0x81, the semantic becomes 0x80
                // and the form becomes 1.
                m_charSemantic = (short)(m_charForm & 0x80);
                m_charForm = (short)(m_charForm & 0x7f);
                m_charset = tdsReader.ReadUB2();                // charset id

                // The type code is rewritten before the name is built, so the naming logic below
                // sees the national code.
                if (m_charForm == TTCUtdtXXXtp.SQLCS_NCHAR)
                {
                    // NVARCHAR2 or NCHAR or NCLOB
                    if (m_udtDbType == UDTDbType.Char)
                    {
                        // override to NCHAR
                        m_udtDbType = UDTDbType.NChar;
                    }
                    else if (m_udtDbType == UDTDbType.Varchar2)
                    {
                        //  override to NVARCHAR2
                        m_udtDbType = UDTDbType.NVarchar2;
                    }
                }

                // The name embeds the length, the semantic bit and the charset id; a non-national
                // VARCHAR2 of length 20 with semantic 0 is named Varchar2(20, CharSemantic=0,
                // CharSet=...) followed by its charset id.
                if (m_udtDbType == UDTDbType.Char)
                {
                    if (isNCHAR())
                        m_typeName = $"{UDTDbType.NChar}({m_length}, CharSemantic={m_charSemantic}, CharSet={m_charset})";
                    else
                        m_typeName = $"{UDTDbType.Char}({m_length}, CharSemantic={m_charSemantic}, CharSet={m_charset})";
                }
                else
                {   // Varchar2
                    if (isNCHAR())
                        m_typeName = $"{UDTDbType.NVarchar2}({m_length}, CharSemantic={m_charSemantic}, CharSet={m_charset})";
                    else
                        m_typeName = $"{UDTDbType.Varchar2}({m_length}, CharSemantic={m_charSemantic}, CharSet={m_charset})";
                }
            }
            catch (Exception e)
            {
                // Any failure while reading is traced and then rethrown as OracleException -7301,
                // with the original exception kept as the inner exception.
                OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.udt,
                   OracleTraceClassName.UDTCharType, OracleTraceFuncName.ParseTypeInfo, e, null);
                throw new OracleException(-7301, OracleTraceClassName.UDTCharType.ToString(),
                       OracleTraceFuncName.ParseTypeInfo.ToString(),
                       OracleStringResourceManager.GetErrorMesg(50087, new String[] {
                            String.Format("({0}) {1}", -7301, e.Message) }), e);
            }
        }

        internal bool isNCHAR()
        {
            return m_charForm == TTCUtdtXXXtp.SQLCS_NCHAR;
        }

        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
        {
            // A passed instance is reinitialized in place and must be a
            // UDTPickleBuiltInSegmentInst; otherwise a new segment instance reads from the image.
            if (pickleInst != null)
            {
                ((UDTPickleBuiltInSegmentInst)pickleInst).Initialize(udtImageReader);
                return pickleInst;
            }
            else return UDTPickleBuiltInSegmentInst.Create(conn, this, udtImageReader);
        }

        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            if (pickleInst != null)
            {
                ((UDTPickleBuiltInSegmentInst)pickleInst).Initialize(udtImageReader, lenFlags);
                return pickleInst;
            }
            else return UDTPickleBuiltInSegmentInst.Create(conn, this, udtImageReader, lenFlags);
        }

        internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
        {
            if (pickleInst != null)
            {
                // A reused instance is reset to the pickle null state instead of allocating a new
                // one.
                pickleInst.InitializePickleNull();
                return pickleInst;
            }
            else return new UDTPickleBuiltInSegmentInst(this);
        }

        internal override Object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode,
            IUDTPickleInst udtInst)
        {
            // The reader and image length come from the segment instance; the image length bounds
            // each read below.
            UDTPickleContextReader udtImageReader = ((UDTPickleBuiltInSegmentInst)udtInst).ImageReader;
            int imageLength = udtInst.PickleImageLength;
            Object fieldValue = null;

            Conv conversion;
            // National forms decode with the NCHAR converter, all others with the database charset
            // converter.
            if (isNCHAR())
                conversion = conn.m_oracleConnectionImpl.m_marshallingEngine.m_nCharSetConv;
            else
                conversion = conn.m_oracleConnectionImpl.m_marshallingEngine.m_dbCharSetConv;

            switch (customTypeCode)
            {
                case CustomTypeCode.Chars:
                case CustomTypeCode.CharsNullable:

                    char[] customValue = udtImageReader.ReadChars(conversion, imageLength);
                    // Chars returns the decoded array as is; CharsNullable converts each element
                    // to char? over the full decoded length.
                    if (customTypeCode == CustomTypeCode.Chars)
                        fieldValue = customValue;
                    else
                        fieldValue = ConvertCharsToNullableChars(customValue, customValue.Length);
                    break;

                case CustomTypeCode.String:
                case CustomTypeCode.UdtJsonVal:
                    // For JSON the byte length read is capped at MaxJsonLength, so a longer image
                    // yields a string built from only its first MaxJsonLength bytes.
                    if (customTypeCode == CustomTypeCode.UdtJsonVal && imageLength > UDTInst.MaxJsonLength)
                        imageLength = (int)UDTInst.MaxJsonLength;
                    
                    fieldValue = udtImageReader.ConvertToString(conn, conversion, imageLength);
                    break;

                case CustomTypeCode.OracleString:
                    fieldValue = new OracleString(udtImageReader.ConvertToString(conn, conversion, imageLength));
                    break;
            }

            // Any code not handled in the switch returns null.
            return fieldValue;

        }

        internal override Object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode,
            Object customValue)
        {
            byte[] bImage = null;

            switch (customTypeCode)
            {
                case CustomTypeCode.Chars:
                case CustomTypeCode.CharsNullable:
                    // need to convert to Chars[]
                    char[] charValNoNullable = customValue as char[];
                    // CharsNullable input may arrive as char?[]; it is converted so both codes
                    // share one path, while any other type leaves the array null and the result
                    // null.
                    if (charValNoNullable == null && customValue is char?[])
                    {
                        // char?[] --> char[]
                        charValNoNullable = ConvertNullableCharsToChars((char?[])customValue);
                    }

                    int charLen = charValNoNullable != null ? charValNoNullable.Length : 0;

                    // Truncation counts characters, not bytes: with m_length 10, a 12-character
                    // array encodes only its first 10 characters.
                    if (charLen > m_length) charLen = m_length;
                    if (charValNoNullable != null)
                    {
                        if (isNCHAR())
                            bImage = conn.m_oracleConnectionImpl.m_marshallingEngine.m_nCharSetConv.ConvertCharsToBytes(charValNoNullable, 0, charLen, true);
                        else
                            bImage = conn.m_oracleConnectionImpl.m_marshallingEngine.m_dbCharSetConv.ConvertCharsToBytes(charValNoNullable, 0, charLen, true);
                    }
                    break;

                case CustomTypeCode.String:
                    string stringValue = customValue as string;
                    if (stringValue != null)
                    {
                        int stringLen = stringValue.Length; ;
                        // Same character cut as above; a null or non-string value produces no
                        // image.
                        if (stringLen > m_length) stringLen = m_length;
                        if (isNCHAR())
                            bImage = conn.m_oracleConnectionImpl.m_marshallingEngine.m_nCharSetConv.ConvertStringToBytes(stringValue, 0, stringLen, true);
                        else
                            bImage = conn.m_oracleConnectionImpl.m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(stringValue, 0, stringLen, true);
                    }
                    break;

                case CustomTypeCode.OracleString:
                    // A null reference and an OracleString whose IsNull is true are both treated
                    // as no value and give a null image.
                    string oracleString = (customValue == null || ((OracleString)customValue).IsNull) ? null : ((OracleString)customValue).Value;
                    if (oracleString != null)
                    {
                        int stringLen = oracleString.Length;
                        if (stringLen > m_length) stringLen = m_length;
                        if (isNCHAR())
                            bImage = conn.m_oracleConnectionImpl.m_marshallingEngine.m_nCharSetConv.ConvertStringToBytes(oracleString, 0, stringLen, true);
                        else
                            bImage = conn.m_oracleConnectionImpl.m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(oracleString, 0, stringLen, true);
                    }
                    break;
            }

            // A null result means no image, both for branches that got no usable value and for any
            // unlisted code.
            return bImage;
        }
    }
}
