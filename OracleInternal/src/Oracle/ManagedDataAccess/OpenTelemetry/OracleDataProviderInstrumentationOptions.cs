/*
 * Switches for the provider's OpenTelemetry tracing. Statement text for stored procedures and
 * round-trip tracing default to on, every other bool defaults to off, and open/close tracing
 * starts at its enum's default value.
 */
namespace Oracle.ManagedDataAccess.OpenTelemetry
{
    internal class OracleDataProviderInstrumentationOptions
    {
        public bool SetDbStatementForText { get; set; }
        public bool SetDbStatementForStoredProcedure { get; set; } = true;

        public bool EnableConnectionLevelAttributes { get; set; }

        public bool EnableDBRoundTripTracing { get; set; } = true;

        public bool InstrumentOracleDataReaderRead { get; set; }

        public bool RecordException { get; set; }

        public bool RequireApplicationRootSpanCreation { get; set; }

        public EnableOpenCloseTracing EnableOpenCloseTracing { get; set; }

        public bool AddDBInfoToDisplayName { get; set; }

        public bool EnableSqlIdTracing { get; set; }
    }
}
