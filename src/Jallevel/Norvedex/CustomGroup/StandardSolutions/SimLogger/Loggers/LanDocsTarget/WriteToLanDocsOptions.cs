using LanDocs.Options.Enums;
using LanDocs.Options;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.LanDocsTarget;

/// <summary>
/// Настройки для исполнителя WriteLogToLanDocsExecutor
/// </summary>
public class WriteToLanDocsOptions
{
    /// <summary>
    /// Описание объекта логов на сервере LanDocs
    /// </summary>
    public WriteToLandocsServerObjectDefinition ServerObjectDefinition { get; set; } = new WriteToLandocsServerObjectDefinition();

    /// <summary>
    /// Параметры подключения к LanDocs
    /// </summary>
    public LanDocsConnectionOptions ConnectionOptions { get; set; } = new LanDocsConnectionOptions();
}
