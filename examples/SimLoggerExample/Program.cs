// Logs a few records to the console, to text files in the folder given and to LanDocs (the
// stand-in in stubs/LanDocs), then reads the warnings and errors back.
using System.Text.Json;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.LanDocsTarget;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

var logsFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "logs");
var lanDocs = new WriteToLanDocsOptions { ConnectionOptions = { SOAPConnectionOptions = { ServerAddress = "localhost" } } };
var logger = new Logger(new LoggerOptions
{
    DefaultSenderId = "Example",
    TextFilesOptions = { Enabled = true, LogsDirectoryAbsolutePath = logsFolder },
    OtherContainersOptions = new()
    {
        new OtherContainerOptions
        {
            Name = "LanDocs",
            Parameters = new()
            {
                ["ServerObjectDefinition"] = JsonSerializer.Serialize(lanDocs.ServerObjectDefinition),
                ["ConnectionOptions"] = JsonSerializer.Serialize(lanDocs.ConnectionOptions)
            }
        }
    }
});

logger.LogDebug("Reading the settings");
logger.LogInfo("Started", "Service", additionalInformation: new() { ["port"] = "8080" });
logger.LogWarning("Slow answer", "Gateway");
logger.LogError("Request failed", "Gateway", internalException: new TimeoutException("No answer in 30 s"));

// The queue writes in the background: wait until both containers hold all four records.
var started = DateTime.Now;
while (logger.ReadLogs(new OutputRecordFilter())!.Length < 8 && DateTime.Now - started < TimeSpan.FromSeconds(10))
{
    Thread.Sleep(100);
}

Console.WriteLine();
Console.WriteLine($"Warnings and errors read back (text files in {logsFolder} and LanDocs):");
foreach (var record in logger.ReadLogs(new OutputRecordFilter { Levels = RecordLevels.Warning | RecordLevels.Error })!)
{
    Console.WriteLine($"  {record.Container,-14} {record.DateTime:HH:mm:ss.fff} {record.Level,-7} {record.SenderId}: {record.Message} {record.ExceptionDescription?.Split(Environment.NewLine)[0]}");
}
