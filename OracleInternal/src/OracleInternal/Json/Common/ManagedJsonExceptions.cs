/*
 * Defines the exception types used by the JSON code and two factories that choose which types to
 * create. It also defines a catalog of coded errors: each static entry holds a three-digit code
 * and builds a message of the form "JSON-<code> ". Its subclasses decide whether the factory or a
 * fixed exception type is used. JsonpGeneratorWrapper forwards calls to an IOracleJsonGenerator,
 * turns OracleJsonException into System.Text.Json.JsonException, and can copy one value from a
 * Utf8JsonReader. Period is a plain holder for years, months and days.
 */
using System;
using System.Numerics;
using System.Text.Json;

namespace OracleInternal.Json.Common {

    /// <summary>
    /// Every exception type in this file derives from this one, so catching RuntimeException covers
    /// them all.
    /// </summary>
    internal class RuntimeException: SystemException {
        internal RuntimeException(string message) : base(message) { }
    }

    internal class IllegalStateException: RuntimeException {
        internal IllegalStateException(string message) : base(message) { }
    }

    internal class UnsupportedException: RuntimeException {
        internal UnsupportedException(string message) : base(message) { }
    }

    /// <summary>
    /// Both factory methods return a plain RuntimeException, so generation errors created here get
    /// no separate type. The private constructor leaves INSTANCE as the only instance.
    /// </summary>
    internal sealed class JsonpExceptionFactory: IExceptionFactory {
        static internal JsonpExceptionFactory INSTANCE = new JsonpExceptionFactory();

        private JsonpExceptionFactory() { }

        public RuntimeException CreateJsonException(string message) {
            return new RuntimeException(message);
        }

        public RuntimeException CreateGenerationException(string message) {
            return new RuntimeException(message);
        }
    }

    /// <summary>
    /// Every forwarding method returns this, so calls can be chained. OracleJsonException from the
    /// wrapped generator is rethrown as JsonException, and other exceptions pass through unchanged.
    /// </summary>
    internal class JsonpGeneratorWrapper {
        private IOracleJsonGenerator m_wrapped;

        public JsonpGeneratorWrapper(IOracleJsonGenerator wrapped) {
            m_wrapped = wrapped;
        }
        public void Close() {
            try {
                m_wrapped.Close();
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
        }

        public void Flush() {
            try {
                m_wrapped.Flush();
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
        }

        public JsonpGeneratorWrapper WriteKey(string key) {
            try {
                m_wrapped.WriteKey(key);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        /// <summary>
        /// The new exception keeps the message and holds the original as its inner exception.
        /// </summary>
        private JsonException Translate(OracleJsonException e) {
            return new JsonException(e.Message, e);
        }

        /// <summary>
        /// Copies one complete JSON value from the reader into the generator. Start tokens raise
        /// depth and end tokens lower it, and the loop stops once depth is back at or below zero.
        /// For [1,2], StartArray sets depth to 1, both numbers are written, and EndArray brings
        /// depth back to 0 and ends the copy. A scalar at the top level stops after its single
        /// token. Because Utf8JsonReader is a struct passed by value, only this copy of the reader
        /// advances.
        /// </summary>
        public void WriteJsonParser(Utf8JsonReader parser) {
            int depth = 0;
            while (parser.Read()) {
                switch(parser.TokenType) {
                    case JsonTokenType.EndObject:
                        this.WriteEnd();
                        depth--;
                        break;
                    case JsonTokenType.EndArray:
                        this.WriteEnd();
                        depth--;
                        break;
                    case JsonTokenType.PropertyName:
                        this.WriteKey(parser.GetString());
                        break;
                    case JsonTokenType.StartArray:
                        WriteStartArray();
                        depth++;
                        break;
                    case JsonTokenType.StartObject:
                        WriteStartObject();
                        depth++;
                        break;
                    case JsonTokenType.False:
                        this.Write(false);
                        break;
                    case JsonTokenType.Null:
                        this.WriteNull();
                        break;
                    case JsonTokenType.Number:
                        // Decimal is tried first, so 12.5 is written as decimal 12.5. A token that
                        // parses to decimal zero, such as 0.0, is read again and written as a
                        // double.
                        if(parser.TryGetDecimal(out decimal v1)) {
                            if(v1 == 0) {
                                if(parser.TryGetDouble(out double v2)) {
                                    this.Write(v2);
                                } else {
                                    this.Write(v1);
                                }
                            } else {
                                this.Write(v1);
                            }
                       } else {
                            // Values outside decimal's range, such as 1e300, are written as
                            // doubles. Int64 and then GetDecimal are tried only if double parsing
                            // also fails.
                            if(parser.TryGetDouble(out double v2)) {
                                this.Write(v2);
                            } else {
                                if(parser.TryGetInt64(out long v3)) {
                                    this.Write(v3);
                                } else {
                                    this.Write(parser.GetDecimal());
                                }
                            }
                        }
                        break;
                    case JsonTokenType.String:
                        this.Write(parser.GetString());
                        break;
                    case JsonTokenType.True:
                        this.Write(true);
                        break;
                }
                // The check runs after every token, including token types the switch ignores. A
                // top-level token of any other type therefore also ends the copy.
                if(depth <= 0) break;
            }
        }

        public JsonpGeneratorWrapper Write(string arg) {
            try {
                m_wrapped.Write(arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(decimal arg) {
            try {
                m_wrapped.Write(arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(BigInteger arg) {
            m_wrapped.Write(arg);
            return this;
        }

        public JsonpGeneratorWrapper Write(int arg) {
            try {
                m_wrapped.Write(arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(long arg) {
            try {
                m_wrapped.Write(arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(double arg) {
            try {
                m_wrapped.Write(arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(bool arg) {
            try {
                m_wrapped.Write(arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        /// <summary>
        /// The keyed overloads write a member name and its value in one generator call.
        /// </summary>
        public JsonpGeneratorWrapper Write(string key, string arg) {
            try {
                m_wrapped.Write(key, arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(string key, BigInteger arg) {
            try {
                m_wrapped.Write(key, arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(string key, decimal arg) {
            try {
                m_wrapped.Write(key, arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(string key, int arg) {
            try {
                m_wrapped.Write(key, arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(string key, long arg) {
            try {
                m_wrapped.Write(key, arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(string key, double arg) {
            try {
                m_wrapped.Write(key, arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper Write(string key, bool arg) {
            try {
                m_wrapped.Write(key, arg);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper WriteEnd() {
            try {
                m_wrapped.WriteEnd();
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper WriteNull() {
            try {
                m_wrapped.WriteNull();
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper WriteNull(string key) {
            try {
                m_wrapped.WriteNull(key);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper WriteStartArray() {
            try {
                m_wrapped.WriteStartArray();
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper WriteStartArray(string key) {
            try {
                m_wrapped.WriteStartArray(key);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper WriteStartObject() {
            try {
                m_wrapped.WriteStartObject();
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }

        public JsonpGeneratorWrapper WriteStartObject(string key) {
            try {
                m_wrapped.WriteStartObject(key);
            } catch (OracleJsonException jex) {
                throw Translate(jex);
            }
            return this;
        }
    }

    /// <summary>
    /// This is the type JsonpGeneratorWrapper catches and translates. OracleJsonGenerationException
    /// derives from it, so those are translated too.
    /// </summary>
    internal class OracleJsonException : RuntimeException {
        private const long s_serialVersionUID = 1L;

        internal OracleJsonException(string message) : base(message) { }
    }

    internal class OracleJsonGenerationException : OracleJsonException {
        private const long s_serialVersionUID = 1L;

        internal OracleJsonGenerationException(string message) : base(message) { }
    }

    /// <summary>
    /// Unlike JsonpExceptionFactory, this factory keeps the two kinds apart: generation errors get
    /// the subtype OracleJsonGenerationException.
    /// </summary>
    internal class OracleExceptionFactory : IExceptionFactory {
        internal OracleExceptionFactory() { }

        public RuntimeException CreateJsonException(string message) {
            return new OracleJsonException(message);
        }
        public RuntimeException CreateGenerationException(string message) {
            return new OracleJsonGenerationException(message);
        }
    }

    /// <summary>
    /// Each instance stands for one error code held in m_key. Which exception type Create returns
    /// depends on the class of the instance, not on the code.
    /// </summary>
    internal class OracleJsonExceptions {
        protected string m_key;

        protected OracleJsonExceptions(string key) {
            m_key = key;
        }

        /// <summary>
        /// The default path asks the factory for a general JSON exception.
        /// </summary>
        internal virtual RuntimeException Create(IExceptionFactory f, params object[] args) {
            return f.CreateJsonException(GetMessage(args));
        }

        /// <summary>
        /// The format string holds only the prefix and the code. For IO, for example, the message
        /// is "JSON-001 ".
        /// </summary>
        internal string GetMessage(params object[] args) {
            return string.Format("JSON-" + m_key + " ", args);
        }

        /// <summary>
        /// A shared OracleExceptionFactory that value types pass to Create.
        /// </summary>
        internal static readonly IExceptionFactory ORACLE_FACTORY = new OracleExceptionFactory();
        internal static readonly OracleJsonExceptions IO = new OracleJsonExceptions("001");
        internal static readonly OracleJsonExceptions BAD_YEAR = new OracleJsonExceptions("002");
        /// <summary>
        /// OVERFLOW is an illegal-state error, so Create builds an IllegalStateException whichever
        /// factory it is given.
        /// </summary>
        internal static readonly OracleJsonExceptions OVERFLOW = new OracleJsonIllegalStateExceptions("003");
        internal static readonly OracleJsonExceptions NOT_IMPLEMENTED = new OracleJsonExceptions("004");
        internal static readonly OracleJsonExceptions CORRUPT = new OracleJsonExceptions("005");
        internal static readonly OracleJsonExceptions UNSUPPORTED_VERSION = new OracleJsonExceptions("006");
        internal static readonly OracleJsonExceptions LONG_KEY = new OracleJsonExceptions("007");
        internal static readonly OracleJsonExceptions IMAGE_TOO_BIG = new OracleJsonExceptions("008");
        internal static readonly OracleJsonExceptions CORRUPT2 = new OracleJsonExceptions("009");
        internal static readonly OracleJsonExceptions NO_DAYS_ALLOWED = new OracleJsonExceptions("010");
        /// <summary>
        /// Codes 011 to 016 and KEY_TOO_LONG go through the factory's CreateGenerationException.
        /// With ORACLE_FACTORY they become OracleJsonGenerationException.
        /// </summary>
        internal static readonly OracleJsonExceptions GENERATION_INCOMPLETE = new OracleJsonGenerationExceptions("011");
        internal static readonly OracleJsonExceptions MISSING_KEY = new OracleJsonGenerationExceptions("012");
        internal static readonly OracleJsonExceptions EXTRA_EVENTS = new OracleJsonGenerationExceptions("013");
        internal static readonly OracleJsonExceptions BAD_END = new OracleJsonGenerationExceptions("014");
        internal static readonly OracleJsonExceptions BAD_KEY = new OracleJsonGenerationExceptions("015");
        internal static readonly OracleJsonExceptions EXPECTED_VALUE = new OracleJsonGenerationExceptions("016");
        internal static readonly OracleJsonExceptions BAD_PARSER_STATE = new OracleJsonIllegalStateExceptions("017");
        internal static readonly OracleJsonExceptions BAD_PARSER_STATE3 = new OracleJsonIllegalStateExceptions("018");
        internal static readonly OracleJsonExceptions BAD_PARSER_STATE_VALUE = new OracleJsonIllegalStateExceptions("019");
        internal static readonly OracleJsonExceptions BAD_WRAP = new OracleJsonExceptions("020");

        /// <summary>
        /// These two always produce UnsupportedException.
        /// </summary>
        internal static readonly OracleJsonExceptions OBJ_NOT_MUTABLE = new OracleJsonUnsupportedExceptions("021");
        internal static readonly OracleJsonExceptions ARR_NOT_MUTABLE = new OracleJsonUnsupportedExceptions("022");

        internal static readonly OracleJsonExceptions KEY_TOO_LONG = new OracleJsonGenerationExceptions("038");
    }

    internal class OracleJsonGenerationExceptions : OracleJsonExceptions {
        internal OracleJsonGenerationExceptions(string key) : base(key) { }

        /// <summary>
        /// Routes to the generation method of whichever factory is passed in.
        /// </summary>
        internal override RuntimeException Create(IExceptionFactory f, params object[] args) {
            return f.CreateGenerationException(GetMessage(args));
        }
    }

    internal class OracleJsonIllegalStateExceptions : OracleJsonExceptions {
        internal OracleJsonIllegalStateExceptions(string key) : base(key) { }

        /// <summary>
        /// The factory argument is ignored; the result is always IllegalStateException.
        /// </summary>
        internal override RuntimeException Create(IExceptionFactory f, params object[] args) {
            return new IllegalStateException(GetMessage(args));
        }
    }

    internal class OracleJsonUnsupportedExceptions : OracleJsonExceptions {
        internal OracleJsonUnsupportedExceptions(string key) : base(key) { }

        internal override RuntimeException Create(IExceptionFactory f, params object[] args) {
            return new UnsupportedException(GetMessage(args));
        }
    }

    /// <summary>
    /// Stores the values as given, without normalizing them: Period(1, 14) keeps 14 months. The
    /// two-argument constructor sets days to 0.
    /// </summary>
    internal class Period {
        private int m_months;
        private int m_years;
        private int m_days;

        internal Period(int years, int months) {
            m_months = months;
            m_years = years;
            m_days = 0;
        }

        internal Period(int years, int months, int days) {
            m_months = months;
            m_years = years;
            m_days = days;
        }

        internal int Months => m_months;

        internal int Years => m_years;

        internal int Days => m_days;
    }


}
