namespace Lorvitor.Datastore.Types
{
    /// <summary>
    /// What a folder sync request asks for; any value but the two runs stops a running sync.
    /// </summary>
    public enum ProcessAction
    {
        Stop = 0,
        RunAllCollection = 1,
        RunPartOfCollection = 2,
    }

    /// <summary>
    /// Data type of a parameter as the procedure helper sees it; the values match UnitType.
    /// </summary>
    public enum DataType
    {
        Number = 2,
    }

    /// <summary>
    /// The kind of filter a record filter applies.
    /// </summary>
    public enum UnitOptionType
    {
        LessThanOrEqual,
        GreaterThanOrEqual,
        RangeXY,
        TimespanBefore,
        TimeSpanAfter,
        TimespanRange,
        DateBefore,
        DateAfter,
        DateRange,
        Contains,
        DoesNotContain,
        Equals,
        StartsWith,
        EndsWith,
    }

    /// <summary>
    /// The stored type of a parameter (Parameter.Type).
    /// </summary>
    public enum UnitType
    {
        NONE = 0,
        STRING = 1,
        NUMBER = 2,
        TIMESPAN = 3,
        DATETIME = 4,
    }

    /// <summary>
    /// The detailed format a parameter value was recognised in.
    /// </summary>
    public enum ParameterTypes
    {
        NONE,
        STRING,
        NUMBER,
        TIMESPAN_WITH_H,
        TIMESPAN_WITH_M,
        TIMESPAN_WITH_H_AND_M,
        TIMESPAN_WITH_COLON_FORMATTING,
        Date_WITH_DOT_BETWEEN,
        Date_WITH_DOT_BETWEEN_AND_TIME,
        DATE_WITH_SLASH_BETWEEN,
        DATE_WITH_SLASH_BETWEEN_AND_TIME,
        DATE_WITH_DASH_BETWEEN,
        DATE_WITH_DASH_BETWEEN_AND_TIME,
    }

    /// <summary>
    /// Whether the configured database must be migrated to work with this client.
    /// </summary>
    public enum DatabaseNeedForMigrationType
    {
        NoNeedForMigration,
        MigrateForNewDatabase,
        MigrateFromOldDatabaseToNew,
        YouNeedToUpdateYourBelroNiaClient,
    }
}
