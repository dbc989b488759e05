namespace MotionHost.Devices;

/// <summary>Communication / file failures while loading turntable parameters.</summary>
public sealed record TurntableParametersFailure(
    TurntableParametersFailureKind Kind,
    string FileName,
    string Detail);

/// <summary>
/// The kinds separate transfer, file-access, content and value failures so a caller can report each
/// differently; Unknown covers anything else.
/// </summary>
public enum TurntableParametersFailureKind
{
    /// <summary>File transfer failed.</summary>
    TftpCommunication,

    /// <summary>Parameter file does not exist.</summary>
    FileMissing,

    /// <summary>File exists but cannot be read.</summary>
    FileUnreadable,

    /// <summary>A parameter value is invalid.</summary>
    InvalidParameterValue,
    
    /// <summary>The parameter file has invalid content.</summary>
    InvalidFileContent,

    /// <summary>Unknown failure.</summary>
    Unknown
}
