/*
 * Represents one instance of an object UDT whose attributes come either from a supplied array of
 * attribute instances or from a pickled image decoded on demand. The image constructor only
 * positions a reader; PopulateAttrInstances then walks the type's attributes in declaration order,
 * letting each attribute type build its instance from the shared reader, and records the
 * Attributes state so decoding happens once. GetCustomValue and GetAttributeValue turn those
 * instances into user-facing values, and WriteUDTJson emits them as a JSON object through the
 * type. ReleaseResource passes down to each attribute, such as LOB instances holding an open blob
 * or clob.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
  internal class UDTPickleObjectInst : UDTPickleNamedInst
  {
    /// <summary>
    /// Indexed by attribute position in the type; stays null until supplied or decoded.
    /// </summary>
    private IUDTPickleInst[] m_attributes; // IUDTPickleInst associated with current object

    /// <summary>
    /// Copied onto every UDTPickleBuiltInFixedBytesInst attribute during PopulateAttrInstances.
    /// </summary>
    internal bool m_bSuppressGetDecimalInvalidCastException;

    internal UDTPickleObjectInst(UDTObjectType objType)
      :base(objType)
    {
    }

    /// <summary>
    /// With a null image no reader is created and no state is set.
    /// </summary>
    internal UDTPickleObjectInst(UDTObjectType objType,
      PickleImage image, long offset, long imageLength)
      :base(objType)
    {
      if (image != null)
      {
        m_udtImageReader = UDTPickleContextReader.CreateUDTPickleReader(image,
            (int)offset, (int) imageLength);
        
        m_imageOrgOffset = (int)offset;
        m_imageLen = (int)imageLength;
        SetState(UDTState.ContextReader);
      }
    }

    /// <summary>
    /// A null array leaves the state unset, so the attributes are not treated as populated.
    /// </summary>
    internal UDTPickleObjectInst(UDTObjectType objType, 
			                     IUDTPickleInst[] attributes)
      :base(objType)
    {
      if (attributes != null)
      {
        m_attributes = attributes;
        SetState(UDTState.Attributes);
      }
    }


    internal IUDTPickleInst[] Attributes
    {
      get
      {
        return m_attributes;
      }
    }

    internal bool HasAttributesPopulated
    {
      get
      {
        return ((m_state & UDTState.Attributes) != 0);
      }
    }

    /// <summary>
    /// Does nothing once the attributes were supplied or decoded. An existing array of the right
    /// size is kept, and each entry is passed to CreateAttrInstance as the previous instance for
    /// that position.
    /// </summary>
    internal void PopulateAttrInstances(OracleConnection conn)
    {

      if (!HasAttributesPopulated)
      {
	    // For each of the attributes we need to create an instance
        // use the image reader to populate the attribute inst
        UDTBasedType attrType;

        int numAttributes = ((UDTObjectType)m_udtType).NumberOfAttributes;
        if (m_attributes == null || 
                m_attributes.Length != numAttributes)
            m_attributes = new IUDTPickleInst[numAttributes];
        // The reader offset is saved and restored in finally, leaving the reader where it started
        // whether decoding succeeds or throws; because the Attributes state is set only after the
        // loop finishes, a failed pass is attempted again on the next call.
        int pos = m_udtImageReader.AbsoluteOffset;
		    try
		    {
          for (int i = 0; i < numAttributes; i++)
          {
            // The attributes must be decoded in declaration order, since each one consumes its own
            // bytes from the shared reader.
            attrType = ((UDTObjectType)m_udtType).GetAttributeType(conn,i);
            m_attributes[i] = attrType.CreateAttrInstance(conn,m_attributes[i],m_udtImageReader);
            UDTPickleBuiltInFixedBytesInst fixedByteInst = m_attributes[i] as UDTPickleBuiltInFixedBytesInst;
            if (fixedByteInst != null)
              fixedByteInst.m_bSuppressGetDecimalInvalidCastException = m_bSuppressGetDecimalInvalidCastException;
          }

          SetState(UDTState.Attributes);
		    }
		    finally
		    {
          m_udtImageReader.AbsoluteOffset = pos;
        }
      }
    }

    /// <summary>
    /// Expects m_attributes to be filled, e.g. by PopulateAttrInstances. A missing or null
    /// attribute reports OracleUdtStatus.Null, leaves elemArrayStatus null and returns the
    /// attribute type's null value; an index outside 0 to Length-1 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal object GetAttributeValue(OracleConnection conn,
            int attrIndex,out OracleUdtStatus attrStatus,
            out OracleUdtStatus[] elemArrayStatus)
    {
     if(attrIndex >= 0 && attrIndex < m_attributes.Length)
     {
      	if(m_attributes[attrIndex] != null && 
           !m_attributes[attrIndex].IsNull)
      	  return m_attributes[attrIndex].GetCustomValue(conn,
        	  out attrStatus, out elemArrayStatus);
       else
       {
         attrStatus = OracleUdtStatus.Null;
         elemArrayStatus = null;
         return ((UDTObjectType)m_udtType).GetAttributeType(conn,attrIndex).GetNullCustomValue(conn);
       }
     }
     else
       throw new ArgumentOutOfRangeException("attrIndex");
    }

    /// <summary>
    /// A missing entry counts as null, matching GetAttributeValue.
    /// </summary>
    internal bool IsAttributeNull(OracleConnection conn,int attrIndex)
    {
      if(attrIndex >= 0 && attrIndex < m_attributes.Length)
      {
        IUDTPickleInst value = m_attributes[attrIndex];
        return  value == null || value.IsNull;
      }
      else
        throw new ArgumentOutOfRangeException("attrIndex");
    }

    /// <summary>
    /// Switches the instance to caller-supplied attributes; the reader is reset because its offsets
    /// no longer describe the values held.
    /// </summary>
    internal void InitializeAttributes(IUDTPickleInst[] attributes)
    {
      if (m_udtImageReader != null)
      {
        m_udtImageReader.Reset();
      }
      
      m_attributes = attributes;

      SetState(UDTState.Null);
      SetState(UDTState.Attributes);
    }

    /// <summary>
    /// Skipped when the type reports no resources or no attribute array exists; null entries are
    /// passed over.
    /// </summary>
    public override void ReleaseResource()
    {
      // Go to each of the attribute and release the resource if the attribute is
      // a udt type
      // Walk through each of the attributes and call ReleaseResource method
      if (m_udtType.MightHasResource && m_attributes != null)
      {
        for (int i=0; i < m_attributes.Length;++i)
        {
          if (m_attributes[i] != null)
          {
            m_attributes[i].ReleaseResource();
          }
        }
      }
    }

    public override object GetCustomValue(OracleConnection conn, 
        out OracleUdtStatus udtStatus, out OracleUdtStatus[] elemStatusArray)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(
        OracleTraceLevel.Private,
        OracleTraceTag.Entry | OracleTraceTag.UDT,
        OracleTraceClassName.UDTPickleObjectInst,
        OracleTraceFuncName.GetValue,
        new string [] { m_udtType.FullTypeName});
      }

      try
      { 
        // Initialize elem array to null
        elemStatusArray = null;

        // Type metadata is requested from the connection before the null check, so it is requested
        // for null objects as well.
        conn.GetUDTTypeMetaData((UDTNamedType)m_udtType);

        // A null object returns the type's null value with elemStatusArray left null.
        if (IsNull)     //This is a NULL object
        {
          udtStatus = OracleUdtStatus.Null;
          return m_udtType.GetNullCustomValue(conn);
        }

        udtStatus = OracleUdtStatus.NotNull;

        // We really cannot read the attributes when we read the udt itself
        // since we would not have any mechanism to distinguish between a NULL
        // and NOT NULL attribute. So we need to validate only those attributes
        // that have been touched so far.
        PopulateAttrInstances(conn);

        // Call the udt type method with the custom populated objects
        return m_udtType.GetCustomValue(conn, this);

      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(
            OracleTraceLevel.Private,
            OracleTraceTag.Exit | OracleTraceTag.UDT,
            OracleTraceClassName.UDTPickleObjectInst,
            OracleTraceFuncName.GetValue,
            new string [] { m_udtType.FullTypeName});
        }
      }
    }
    
    /// <summary>
    /// Overload that discards both status outputs.
    /// </summary>
    public override object GetCustomValue(OracleConnection conn)
    {
      OracleUdtStatus[] elemStatusArray;
      OracleUdtStatus udtStatus;

      // Call the GetValue with all the parameters
      return GetCustomValue(conn,out udtStatus, out elemStatusArray);
    }

    /// <summary>
    /// A null object is written as an empty JSON object, under the given name here and bare in the
    /// overload below.
    /// </summary>
    public override void WriteJsonNull(OracleConnection conn, Utf8JsonWriter writer, string name)
    {
        writer.WriteStartObject(name);
        writer.WriteEndObject();
    }

    public override void WriteJsonNull(OracleConnection conn, Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// The object type writes the attribute members between the braces; the exit trace in finally
    /// runs even when writing throws.
    /// </summary>
    public override void WriteUDTJson(OracleConnection conn, Utf8JsonWriter writer)
    {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
            Trace.Write(
            OracleTraceLevel.Private,
            OracleTraceTag.Entry | OracleTraceTag.UDT,
            OracleTraceClassName.UDTPickleObjectInst,
            OracleTraceFuncName.GetUDTJsonString,
            new string[] { m_udtType.FullTypeName});
        }

        try
        {
            writer.WriteStartObject();

            ((UDTObjectType)m_udtType).WriteJsonAttributes(conn, writer, this);
            writer.WriteEndObject();
        }
        finally
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(
                    OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTPickleObjectInst,
                    OracleTraceFuncName.GetUDTJsonString,
                    new string[] { m_udtType.FullTypeName});
            }
        }
    }


  }
}
