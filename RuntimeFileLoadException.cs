using System;

/// <summary>
/// Exception thrown when a file fails to load at runtime.
/// </summary>
public class RuntimeFileLoadException : Exception
{
    /// <summary>
    /// Fixed text appended as the last line of every message from this exception.
    /// </summary>
    private const string UserInstruction = "Please contact Belrelin FAE or MP Tool developer to resolve this issue.";

    /// <summary>
    /// Gets the name of the file that failed to load.
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// Initializes a new instance of the RuntimeFileLoadException class.
    /// </summary> 
    /// <param name="issueDescription">The description of the issue encountered during the file load.</param>
    /// <param name="fileName">The name of the file that failed to load.</param>
    public RuntimeFileLoadException(string issueDescription, string fileName)
        : base(FormatMessage(issueDescription, fileName))
    {
        // Kept apart from Message so callers can read the file name without parsing the formatted
        // text.
        FileName = fileName;
    }

    /// <summary>
    /// Formats the message associated with the exception.
    /// </summary>
    /// <param name="issueDescription">The description of the issue for this exception.</param>
    /// <param name="fileName">The file name of the asset that failed to load.</param>
    /// <returns>A formatted message for this exception.</returns>
    private static string FormatMessage(string issueDescription, string fileName)
    {
        // Layout is description, then "File: name", then the fixed instruction, each on its own
        // line.
        return $"{issueDescription}\nFile: {fileName}\n{UserInstruction}";
    }
}
