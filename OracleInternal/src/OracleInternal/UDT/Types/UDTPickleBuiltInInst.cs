/*
 * Base for built-in UDT values decoded from pickled images. It keeps the image length and a null
 * flag that subclasses set while reading. It turns the decoded value into a custom .NET value or
 * JSON by handing this instance back to its UDT type. Null values are handled here, as a null
 * custom value or a JSON null, before the type is asked for anything.
 */
using System;
using OracleInternal.UDT.Common;
using OracleInternal.Common;
using Oracle.ManagedDataAccess.Client;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
    // Base class of all other ADT PickleInst
    internal abstract class UDTPickleBuiltInInst : UDTInst, IUDTPickleInst
    {
        protected int m_imageLen;
        // C# binding won't automatically declare m_isNull but we need to do so for UDT.
        protected bool m_bIsNull = true;

        protected UDTPickleBuiltInInst(UDTBasedType udtType) : base(udtType)
        {
        }

        // UDTInst.IsNull - for OA compatibility issues.
        public override bool IsNull
        {
            get
            {
                return m_bIsNull;
            }
        }
        
        public int PickleImageLength
        {
            get
            {
                return m_imageLen;
            }
        }

        /// <summary>
        /// Subclasses call this when the image holds a null, so the flag and length return to their
        /// defaults together.
        /// </summary>
        protected void Reset()
        {
            m_bIsNull = true;
            m_imageLen = 0;
        }

        public abstract void InitializePickleNull();
        public abstract void Initialize(UDTPickleContextReader imageReader);
        public abstract void Initialize(UDTPickleContextReader imageReader, byte lenFlags);

        public object GetCustomValue(OracleConnection conn, out OracleUdtStatus udtStatus, out OracleUdtStatus[] elemStatusArray)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(
                    OracleTraceLevel.Private,
                    OracleTraceTag.UDT | OracleTraceTag.Entry,
                    OracleTraceClassName.UDTPickleBuiltInInst,
                    OracleTraceFuncName.GetValue,
                    "TypeName={0}, CustomTypeCode={1}",
                    m_udtType.FullTypeName,
                    m_udtType.CustomTypeCode.ToString()
                    );
            }

            // The try/finally makes sure the exit trace is written even when the conversion
            // throws.
            try
            {
                // Built-in values have no elements, so the element status array is always null.
                elemStatusArray = null;
                
                //null check
                if (IsNull)
                {
                    // A null value still gets a typed result, the type's null custom value, with
                    // status Null.
                    udtStatus = OracleUdtStatus.Null;
                    return m_udtType.GetNullCustomValue(conn);
                }

                udtStatus = OracleUdtStatus.NotNull;

                //must be type System.Object
                if (m_udtType.CustomTypeCode == OracleCustomTypeCodes.None)
                {
                    // A type whose CustomTypeCode is None cannot be converted here and raises
                    // ArgumentException with message 50074.
                    throw new ArgumentException((OracleStringResourceManager.GetErrorMesg(50074)));
                }

                //return custom value - use m_udtType instead of userType because userType could be of type object
                return m_udtType.GetCustomValue(conn, this);
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write(
                        OracleTraceLevel.Private,
                        OracleTraceTag.UDT | OracleTraceTag.Exit,
                        OracleTraceClassName.UDTPickleBuiltInInst,
                        OracleTraceFuncName.GetValue,
                        "TypeName={0}, CustomTypeCode={1}",
                        m_udtType.FullTypeName,
                        m_udtType.CustomTypeCode.ToString()
                        );
                }
            }
        }
        /// <summary>
        /// Virtual so that a subclass can change how a null is written. The named form writes a
        /// null property and the other writes a bare null value.
        /// </summary>
        public virtual void WriteJsonNull(OracleConnection conn, Utf8JsonWriter writer, string name)
        {
            writer.WriteNull(name);
        }

        public virtual void WriteJsonNull(OracleConnection conn, Utf8JsonWriter writer)
        {
            writer.WriteNullValue();
        }

        public virtual void WriteJson(OracleConnection conn, Utf8JsonWriter writer, String name)
        {
            // Null is checked here, so the UDT type's writer only receives non-null instances from
            // this path.
            if (IsNull)
            {
                WriteJsonNull(conn, writer, name);
                return;
            }
            m_udtType.WriteJson(conn, writer, name, this);
        }

        public virtual void WriteJson(OracleConnection conn, Utf8JsonWriter writer)
        {
            if (IsNull)
            {
                WriteJsonNull(conn, writer);
                return;
            }
            m_udtType.WriteJson(conn, writer, this);
        }
    }
}
