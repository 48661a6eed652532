namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

/// <summary>
/// How the additional information of a record is shown on the console.
/// </summary>
public enum ConsoleLogAdditionalContentDisplayTypes
{
    Disabled,
    EnabledInOneLine,
    EnabledInSeparateLine
}
