using CommandLine;

namespace RadZen.DCMQ.App;

/// <summary>
/// Configure settings for <see cref="MigrateDatabaseTypeTask"/>.
/// </summary>
[Verb("migrate", HelpText = "Migrates the application database .")]
public class MigrateOptions
{
    /// <summary>
    /// The database to migrate.
    /// </summary>
    [Option(Default = "app", HelpText = "Database to migrate. Currently only [app] is supported.")]
    public string Db { get; set; } = default!;

    /// <summary>
    /// The database type being migrated from.
    /// </summary>
    [Option(Default = "litedb", HelpText = "The source database type. Currently only [litedb] is supported.")]
    public string FromType { get; set; } = default!;

    /// <summary>
    /// The source database connection string.
    /// </summary>
    [Option(Default = "Filename=data/db/dcmq.db; Mode=Shared;", HelpText = "The source database connection string.")]
    public string FromConnectionString { get; set; } = default!;

    /// <summary>
    /// The database type being migrated to.
    /// </summary>
    [Option(Default = "postgres", HelpText = "The target database type. Currently only [postgres] is supported.")]
    public string ToType { get; set; } = default!;

    /// <summary>
    /// The target database connection string.
    /// </summary>
    [Option(Required = true, HelpText = "The target database connection string.")]
    public string ToConnectionString { get; set; } = default!;
}
