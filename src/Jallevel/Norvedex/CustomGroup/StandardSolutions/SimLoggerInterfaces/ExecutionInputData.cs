/*
 * Bundles the logger settings and one record for a queued write, and the LanDocs executor returns
 * a failed result when either is null.
 */
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;

/// <summary>
/// Input of a queued logging task.
/// </summary>
public class ExecutionInputData
{
    /// <summary>
    /// The LanDocs executor reads its JSON parameters from the container named "LanDocs" in these
    /// options.
    /// </summary>
    public LoggerOptions? LoggerOptions { get; set; }

    public InputRecord? Record { get; set; }
}
