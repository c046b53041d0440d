using System.Data;
using ElsaNix.Web.API.Admin;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Sinks.MSSqlServer;

namespace ElsaNix.Web.API.Logging;

/// <summary>
/// Configures this API's logging: the global Serilog pipeline (console, rolling file and
/// database sinks) and the per-request logging pipeline.
/// </summary>
public static class SerilogSetup
{
    // Schema and table of the database sink.
    public const string ApiLogsSchema = "Base";
    public const string ApiLogsTable = "APILogs";

    // MessageTypes the database sink persists.
    private static readonly string[] DatabaseMessageTypes = ["Request", "Info", "Error"];

    /// <summary>
    /// Pass as the hostBuilder.UseSerilog(...) callback.
    /// </summary>
    public static void Configure(HostBuilderContext ctx, LoggerConfiguration lc)
    {
        // A missing "LogRetention" section falls back to default options. Below, a FileSizeLimitMb
        // under 1 is clamped to 1 MB (e.g. 0 gives 1,048,576 bytes), and a FileDays of 0 or less
        // keeps every file.
        var retention = ctx.Configuration.GetSection("LogRetention").Get<LogRetentionOptions>() ?? new LogRetentionOptions();

        // The console sink and Serilog's SelfLog, which reports sink failures to stderr, are
        // enabled only in Development.
        if (ctx.HostingEnvironment.IsDevelopment())
        {
            Serilog.Debugging.SelfLog.Enable(Console.Error);
            lc.WriteTo.Console();
        }

        // Host-level filter, so every sink below gets the minimum level (and destructuring policies).
        lc.MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            // The correlation-id middleware's per-request "header found/missing" lines.
            .MinimumLevel.Override("CorrelationId", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Destructure.With<SensitiveDataDestructuringPolicy>()
            .WriteTo.File(
                path: Path.Combine(ctx.HostingEnvironment.ContentRootPath, "Logs",
                    PlatformAdminOptions.IsEnabled(ctx.Configuration) ? "admin-.txt" : "log-.txt"),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: Math.Max(1, retention.FileSizeLimitMb) * 1024L * 1024L,
                rollingInterval: RollingInterval.Day,
                // One file per day; the size cap only rolls over on outlier days.
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: retention.FileDays > 0 ? retention.FileDays : null);

        var logDatabase = ctx.Configuration.GetConnectionString("DbConnection");

        // No DbConnection means no SQL sink.
        if (string.IsNullOrWhiteSpace(logDatabase) == false)
        {
            // This is a sub-logger, so the MessageType filter applies only to the SQL sink while
            // the file and console sinks keep every event. AutoCreateSqlTable creates Base.APILogs
            // on first use. The extra columns are filled from event properties of the same name.
            lc.WriteTo.Logger(db => db
                .Filter.ByIncludingOnly(e => IsDatabaseEvent(e))
                .WriteTo.MSSqlServer(logDatabase,
                    new MSSqlServerSinkOptions
                    {
                        SchemaName = ApiLogsSchema,
                        TableName = ApiLogsTable,
                        AutoCreateSqlTable = true,
                    },
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    columnOptions: new ColumnOptions { AdditionalColumns = [
                        new SqlColumn("UserName", SqlDbType.NVarChar, true, -1),
                        new SqlColumn("IP", SqlDbType.NVarChar, true, -1),
                        new SqlColumn("MessageType", SqlDbType.NVarChar, true, -1)] }));
        }
    }

    /// <summary>Configures the request pipeline's own message, level and enrichment.</summary>
    public static void ConfigureRequestLogging(RequestLoggingOptions o)
    {
        o.MessageTemplate = "HTTP {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0} ms";

        // Error when an exception escaped or the request ended with a 5xx; Warning for remaining
        // 4xx; Information otherwise.
        o.GetLevel = (http, _, ex) =>
            ex is not null || http.Response.StatusCode >= 500 ? LogEventLevel.Error
            : http.Response.StatusCode >= 400 ? LogEventLevel.Warning : LogEventLevel.Information;

        // This runs once per request, and every value set here becomes a property of the single
        // completion event.
        o.EnrichDiagnosticContext = (diagnostics, http) =>
        {
            diagnostics.Set("RequestPath", http.Request.Path.Value);

            // Endpoint is set only when routing matched an endpoint, so the property is absent for
            // unmatched paths.
            if (http.Features.Get<Microsoft
                        .AspNetCore.Http.Features.IEndpointFeature>()?.Endpoint?.DisplayName
                    is { } endpointKey)
                diagnostics.Set("Endpoint", endpointKey);

            foreach (var (key, value) in RequestProperties(http))
            {
                diagnostics.Set(key, value);
            }
        };
    }

    /// <summary>
    /// These properties are shared with other request logging. A blank user name becomes
    /// "Anonymous", while IP, SellerId and BranchId may be null.
    /// </summary>
    public static IEnumerable<(string Key, string? Value)> RequestProperties(HttpContext http)
    {
        var userName = http.User.Identity?.Name;
        yield return ("UserName", string.IsNullOrWhiteSpace(userName) ? "Anonymous" : userName);
        yield return ("IP", http.Connection.RemoteIpAddress?.ToString());
        yield return ("CorrelationId", Structure.ApiProblem.TraceId(http));
        yield return ("SellerId", http.User.FindFirst("SellerId")?.Value);
        yield return ("BranchId", http.User.FindFirst("BranchId")?.Value);
    }

    /// <summary>
    /// True for events whose "MessageType" property is one of the types the database sink persists.
    /// </summary>
    public static bool IsDatabaseEvent(LogEvent e)
    {
        // Only a scalar string counts, and the comparison is case-sensitive, so "error" or a
        // non-string MessageType never reaches the table.
        if (e.Properties.TryGetValue("MessageType", out var v) && v is ScalarValue { Value: string t })
        {
            return DatabaseMessageTypes.Contains(t);
        }

        return false;
    }
}
