/*
 * Checks the logger's text-files container against a temporary folder. It covers where records are
 * written, how they are read back and filtered, roll-over by file size, archiving and deletion of
 * old files, and what the queue writes to standard error when a record is refused or cannot be
 * written. Files sit in subfolders named Common, Archive or after a level, and their names are
 * built from today's date, the level and an index. Writing happens in the background, so tests
 * wait for files before asserting.
 */
using System.IO.Compression;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;
using Xunit;

namespace SimLogger.Tests;

public class TextFilesTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("simlogger-").FullName;

    public void Dispose()
    {
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Console output is off so only text files receive records. The set callback may change
    /// TextFilesOptions before the logger is built from them.
    /// </summary>
    private Logger NewLogger(Action<TextFilesOptions>? set = null)
    {
        var options = new LoggerOptions { ConsoleLogOptions = { Enabled = false }, TextFilesOptions = { Enabled = true, LogsDirectoryAbsolutePath = _directory } };
        set?.Invoke(options.TextFilesOptions);
        return new Logger(options);
    }

    private string[] Files(string folder)
    {
        var path = Path.Combine(_directory, folder);
        // Returns bare file names, or an empty array when the folder was never created, so tests
        // can assert a missing level folder directly.
        return Directory.Exists(path) ? Directory.GetFiles(path).Select(Path.GetFileName).ToArray()! : Array.Empty<string>();
    }

    [Fact]
    public void LoggedRecord_IsWrittenToCommonAndLevelFileAndReadBack()
    {
        var logger = NewLogger();

        logger.LogError("Disk full", "Storage", internalException: new IOException("no space"), additionalInformation: new() { ["disk"] = "C" });

        var records = TestHelpers.WaitForRecords(logger, 1);
        // Reading the records back does not wait for the Error file, so that folder is awaited
        // separately.
        TestHelpers.WaitFor(() => Files("Error").Length > 0);
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        Assert.Equal(new[] { $"{today}.Common.0.log" }, Files("Common"));
        Assert.Equal(new[] { $"{today}.Error.0.log" }, Files("Error"));
        var record = Assert.Single(records);
        Assert.Equal((RecordLevels.Error, RecordContainers.TextFiles, "Storage", "Disk full"), (record.Level, record.Container, record.SenderId, record.Message));
        Assert.Equal("C", record.AdditionalInformation!["disk"]);
        // The description starts like the exception's ToString text: the full type name, a colon,
        // then the message.
        Assert.StartsWith("System.IO.IOException: no space", record.ExceptionDescription);
    }

    [Fact]
    public void ReadLogs_FiltersCommonFileByLevelsSenderAndDates()
    {
        var logger = NewLogger(options => options.WriteToSeparateFilesByLevel = false);
        logger.LogInfo("early", "Web.Front");
        // The 50 ms pauses on both sides put middle strictly after the early record and before the
        // two late ones. The date filters below depend on that.
        Thread.Sleep(50);
        var middle = DateTime.Now;
        Thread.Sleep(50);
        logger.LogError("late error", "Web.Back");
        logger.LogWarning("late warning", "Db");
        TestHelpers.WaitForRecords(logger, 3);
        // A blank line and a partly written one are skipped.
        File.AppendAllText(Path.Combine(_directory, "Common", Files("Common")[0]), Environment.NewLine + "{\"Message\":\"cut");

        string[] Read(OutputRecordFilter filter) => logger.ReadLogs(filter)!.Select(x => x.Message!).ToArray();

        Assert.Equal(new[] { "late error", "late warning" }, Read(new OutputRecordFilter { Levels = RecordLevels.Error | RecordLevels.Warning }));
        // "Web." matches the senders Web.Front and Web.Back but not Db.
        Assert.Equal(new[] { "early", "late error" }, Read(new OutputRecordFilter { SenderIdContains = "Web." }));
        Assert.Equal(new[] { "late error", "late warning" }, Read(new OutputRecordFilter { FromDateTime = middle }));
        Assert.Equal(new[] { "early" }, Read(new OutputRecordFilter { ToDateTime = middle }));
        Assert.Empty(Read(new OutputRecordFilter { Levels = RecordLevels.Debug }));
    }

    [Fact]
    public void FilePastMaxSize_RollsOverToNextNumber()
    {
        // 0.0001 MB is roughly a hundred bytes, small enough that the second record goes to the
        // file with index 1.
        var logger = NewLogger(options => options.MaxLogFileMbSize = 0.0001);

        logger.LogInfo("first");
        logger.LogInfo("second");

        var today = DateTime.Today.ToString("yyyy-MM-dd");
        TestHelpers.WaitFor(() => Files("Information").Length == 2);
        // Order makes the check independent of the order in which GetFiles lists the files.
        Assert.Equal(new[] { $"{today}.Information.0.log", $"{today}.Information.1.log" }, Files("Information").Order());
    }

    [Fact]
    public void OldLogFile_IsZippedAndOldArchiveDeleted()
    {
        var oldLog = Path.Combine(_directory, "Common", "2020-01-01.Common.0.log");
        var oldZip = Path.Combine(_directory, "Archive", "2020-01-01.Debug.0.log(в архиве с 2020-01-05 00-00-00-000).zip");
        // A log left in its temporary folder by an earlier run that failed to zip it.
        var leftLog = Path.Combine(_directory, "Archive", "~temp-2020-01-01Warning0log", "2020-01-01.Warning.0.log");
        Directory.CreateDirectory(Path.GetDirectoryName(oldLog)!);
        Directory.CreateDirectory(Path.GetDirectoryName(leftLog)!);
        File.WriteAllText(oldLog, "old");
        File.WriteAllText(oldZip, "old");
        File.WriteAllText(leftLog, "left");
        // Three days back is past both two-day limits set below.
        File.SetLastWriteTime(leftLog, DateTime.Now.AddDays(-3));
        File.SetCreationTime(oldLog, DateTime.Now.AddDays(-3));
        File.SetCreationTime(oldZip, DateTime.Now.AddDays(-3));
        var logger = NewLogger(options => (options.ArchivingTimeSpanInDays, options.DeleteArchiveFilesTimeSpanInDays) = (2, 2));

        // Logs every 250 ms until the old archive is gone or twenty tries, about five seconds,
        // have passed.
        for (var i = 0; i < 20 && File.Exists(oldZip); i++)
        {
            logger.LogInfo("new");
            Thread.Sleep(250);
        }

        Assert.False(File.Exists(oldLog));
        // The zip is named after the original log followed by a time stamp, and must hold that log
        // as its only entry.
        var zip = Assert.Single(Files("Archive"), x => x.StartsWith("2020-01-01.Common.0.log(в архиве с "));
        using var archive = ZipFile.OpenRead(Path.Combine(_directory, "Archive", zip));
        Assert.Equal("2020-01-01.Common.0.log", Assert.Single(archive.Entries).Name);
        Assert.DoesNotContain(Path.GetFileName(oldZip), Files("Archive"));
        // The log left in its temporary folder is zipped as well.
        Assert.Single(Files("Archive"), x => x.StartsWith("2020-01-01.Warning.0.log(в архиве с "));
    }

    [Fact]
    public void RecordOutsideWriteLevels_IsNotWrittenAndQueueReportsTheSetting()
    {
        TestHelpers.WithStandardError(errors =>
        {
            // Only Error records may go to files, so the warning below is refused and reported.
            var logger = NewLogger(options => options.WriteLevels = RecordLevels.Error);

            logger.LogWarning("skipped");
            logger.LogError("written");

            TestHelpers.WaitFor(() => Files("Error").Length > 0);
            Assert.Equal("written", Assert.Single(logger.ReadLogs(new OutputRecordFilter())!).Message);
            Assert.Empty(Files("Warning"));
            Assert.Contains("Лог указанного уровня Warning не подлежит записи в файлы в соответствии с текущими настройками TextFilesOptions", errors.ToString());
        });
    }

    [Fact]
    public void LevelFileAlone_IsWrittenWithoutReport()
    {
        TestHelpers.WithStandardError(errors =>
        {
            // With the common file off and only Information allowed, the info record goes to its
            // level file alone and the debug record is refused.
            var logger = NewLogger(options => (options.WriteToCommonFile, options.WriteLevels) = (false, RecordLevels.Information));

            logger.LogInfo("level only");
            // The refused record's task runs after the first one has finished and been reported.
            logger.LogDebug("refused");

            TestHelpers.WaitFor(() => errors.ToString().Contains("Debug"));
            Assert.Single(Files("Information"));
            Assert.Empty(Files("Common"));
            // The only line on standard error is the debug refusal, so writing to the level file
            // alone reported nothing.
            Assert.Single(errors.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        });
    }

    [Fact]
    public void UnwritableFile_IsReportedAfterRetries()
    {
        TestHelpers.WithStandardError(errors =>
        {
            var logger = NewLogger(options => options.WriteToSeparateFilesByLevel = false);
            // A folder in place of today's file: every append fails.
            Directory.CreateDirectory(Path.Combine(_directory, "Common", DateTime.Today.ToString("yyyy-MM-dd") + ".Common.0.log"));

            logger.LogInfo("lost");

            // The longer twenty-second wait leaves time for the retries before the failure is
            // reported.
            TestHelpers.WaitFor(() => errors.ToString().Contains("Ошибка записи лога в общий файл"), 20);
        });
    }

    [Fact]
    public void NoLogsFolder_WritesNothingAndQueueReportsIt()
    {
        TestHelpers.WithStandardError(errors =>
        {
            // No LogsDirectoryAbsolutePath is set, so the container has no folder to write to.
            var logger = new Logger(new LoggerOptions { ConsoleLogOptions = { Enabled = false }, TextFilesOptions = { Enabled = true } });

            logger.LogInfo("nowhere");

            TestHelpers.WaitFor(() => errors.ToString().Contains("WriteLogToTextFiles"));
            Assert.Contains("TextFilesOptions", errors.ToString());
            // This relative path checks that no Common folder appeared in the working directory.
            Assert.False(Directory.Exists("Common"));
            Assert.Empty(logger.ReadLogs(new OutputRecordFilter())!);
        });
    }
}
