namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

/// <summary>
/// How an exception of a record is shown.
/// </summary>
public enum ExceptionsDisplayTypes
{
    /// <summary> Only the word "InternalException". </summary>
    InternalName,

    /// <summary> The exception's message. </summary>
    OnlyMessage,

    /// <summary> The messages of the exception and of its inner exceptions. </summary>
    MessageAndParent,

    /// <summary> The whole exception with its stack trace. </summary>
    Detail
}
