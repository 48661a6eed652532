using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;

/// <summary>
/// Reads the records of a container back.
/// </summary>
public interface ISimLoggerReader
{
    /// <param name="filter"> Which records to return. </param>
    /// <param name="inputs"> The reader's own settings. </param>
    IEnumerable<OutputRecord> ReadLogs(OutputRecordFilter filter, params object[] inputs);
}
