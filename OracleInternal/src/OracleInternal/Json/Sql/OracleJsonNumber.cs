/*
 * Base for JSON numbers: each subclass supplies a decimal through BigDecimalValue, and the int,
 * long, double and float accessors derive from it unless a subclass overrides them.
 */
using System;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;
using System.Numerics;
using System.Text.Encodings.Web;

namespace OracleInternal.Json.Sql
{
  internal abstract class OracleJsonNumber : OracleJsonValue
  {
    internal abstract decimal BigDecimalValue();
    internal abstract string GetJsonString();

    internal bool IsIntegral()
    {
      decimal value = BigDecimalValue();
      if (value == 0)
      {
        return true;
      }
      else
      {
        // Element 3 of GetBits holds the scale field from bit 16; a zero scale means there are no
        // digits after the point. For example, 2.5 is stored as 25 with scale 1, so it returns
        // false.
        int[] bits = decimal.GetBits(value);
        int exponents = bits[3] >> 16 & 127;
        return (exponents == 0);
      }
    }

    internal int IntValue()
    {
      // Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2; the cast throws OverflowException
      // outside int's range.
      return (int)Math.Truncate(BigDecimalValue());
    }

    // Matches BigDecimal.intValueExact() (except for exception types).
    internal int IntValueExact()
    {
      decimal bd = BigDecimalValue();
      decimal intVal = (int)Math.Truncate(bd);
      // A fractional part survives the subtraction, for example 3.5 - 3 = 0.5, which raises
      // ArithmeticException.
      if ((bd - intVal) != 0)
      {
        throw new ArithmeticException();
      }
      return (int)intVal;
    }

    internal long LongValue()
    {
      return (long)Math.Truncate(BigDecimalValue());
    }

    // Matches BigDecimal.longValueExact() (except for exception types).
    internal long LongValueExact()
    {
      decimal bd = BigDecimalValue();
      decimal longVal = (long)Math.Truncate(bd);
      if ((bd - longVal) != 0)
      {
        throw new ArithmeticException();
      }
      return (long)longVal;
    }

    /// <summary>
    /// Virtual so that a subclass holding a double can return it without the decimal round trip.
    /// </summary>
    internal virtual double DoubleValue()
    {
      return decimal.ToDouble(BigDecimalValue());
    }

    // not supported in public api
    /// <summary>
    /// Converts the target json number into json string value
    /// </summary>
    /// <returns>string</returns>
    public override String ToJsonString()
    {     
      // The text always uses '.', as GetJsonString in OracleJsonDecimal does.
      return BigDecimalValue().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    internal virtual float FloatValue()
    {
      return decimal.ToSingle(BigDecimalValue());
    }

    protected IExceptionFactory GetExceptionFactory()
    {
      return OracleJsonExceptions.ORACLE_FACTORY;
    }

    protected OracleJsonNumber() : base()
    {
    }
 }
}
