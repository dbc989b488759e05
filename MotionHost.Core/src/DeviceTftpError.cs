/*
 * Turns a Tftp.Net transfer error into a classified device error. From separates TFTP error
 * packets from other failures and extracts an optional FatFs result number from the message text.
 * Classify then maps the code, text and FatFs result to one DeviceTftpErrorKind. The resulting
 * instance is immutable and exposes the kind, raw code and message, two category flags, and
 * DeviceText for display. Precedence is fixed: a non-Ok FatFs result beats text markers, and text
 * markers beat the numeric TFTP code.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Tftp.Net;

namespace MotionHost.Core;

public sealed partial record DeviceTftpError
{
    /// <summary>
    /// Matches "FRESULT", optional spaces, "=", optional spaces and digits, in any letter case;
    /// "open failed fresult = 4" captures "4".
    /// </summary>
    [GeneratedRegex("FRESULT\\s*=\\s*(\\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FatFsResultPattern();

    /// <summary>
    /// Markers are matched as case-insensitive substrings anywhere in the message, in the order
    /// Classify checks them.
    /// </summary>
    private const string PlatformInMotionMarker = "platform in motion";
    private const string SourceNotAuthorizedMarker = "source not authorized";
    private const string DeviceBusyMarker = "another tftp transfer is in progress";
    private const string IncompleteTransferMarker = "incomplete transfer";
    private const string OutOfMemoryMarker = "out of memory";
    private const string DiskFullMarker = "disk full";

    private readonly DeviceTftpErrorKind kind;

    /// <summary>
    /// Holds -1 when there was no TFTP error packet (null or non-packet errors); otherwise it holds
    /// the packet's error code.
    /// </summary>
    private readonly int code;

    private readonly string rawMessage;

    private readonly FatFsResult? fatFs;

    public DeviceTftpErrorKind Kind => kind;

    public int Code => code;

    public string RawMessage => rawMessage;

    public FatFsResult? FatFs => fatFs;

    private DeviceTftpError(DeviceTftpErrorKind kind, int code, string rawMessage, FatFsResult? fatFs)
    {
        this.kind = kind;
        this.code = code;
        this.rawMessage = rawMessage;
        this.fatFs = fatFs;
    }

    /// <summary>
    /// True only for the seven listed kinds. FileNotFound, Network, DeviceBusy, PlatformInMotion,
    /// SourceNotAuthorized, IncompleteTransfer and Unknown give false.
    /// </summary>
    public bool IsPersistentDeviceFault
    {
        get
        {
            DeviceTftpErrorKind kind = Kind;
            return kind == DeviceTftpErrorKind.AccessViolation
                || kind == DeviceTftpErrorKind.OutOfMemory
                || kind == DeviceTftpErrorKind.DiskFull
                || kind == DeviceTftpErrorKind.TooManyOpenFiles
                || kind == DeviceTftpErrorKind.FileLocked
                || kind == DeviceTftpErrorKind.InvalidName
                || kind == DeviceTftpErrorKind.StorageFault;
        }
    }

    public bool IsBenignMissingFile => Kind == DeviceTftpErrorKind.FileNotFound;

    public string DeviceText
    {
        get
        {
            // RawMessage is null only for the null-input case, which then shows just the kind
            // name.
            if (RawMessage == null)
                return Kind.ToString();
            // Example: code 1, message "x", FatFs NoFile gives "1 - x (FR_NO_FILE)". A negative
            // code drops the "n - " prefix.
            string text = (Code >= 0) ? $"{Code} - {RawMessage}" : RawMessage;
            FatFsResult? fatFs = FatFs;
            if (!fatFs.HasValue)
                return text;
            FatFsResult valueOrDefault = fatFs.GetValueOrDefault();
            return text + " (" + ToFatFsName(valueOrDefault) + ")";
        }
    }

    public static DeviceTftpError From(TftpTransferError error)
    {
        // A null error becomes Unknown with code -1 and no message.
        if (error is null)
            return new DeviceTftpError(DeviceTftpErrorKind.Unknown, -1, null, null);
        TftpErrorPacket tftpError = error as TftpErrorPacket;
        if (tftpError == null)
            return new DeviceTftpError(DeviceTftpErrorKind.Network, -1, error.ToString(), null);
        // A null packet message becomes empty, so the regex and marker checks never see null.
        string raw = tftpError.ErrorMessage ?? string.Empty;
        FatFsResult? fatFs = TryParseFatFsResult(raw);
        return new DeviceTftpError(Classify((ushort)tftpError.ErrorCode, raw, fatFs), (int)tftpError.ErrorCode, raw, fatFs);
    }

    private static DeviceTftpErrorKind Classify(ushort code, string message, FatFsResult? fatFs)
    {
        // An Ok or absent FatFs result falls through to the marker and code checks.
        if (fatFs.HasValue && fatFs != FatFsResult.Ok)
        {
            switch (fatFs)
            {
                case FatFsResult.NoFile:
                case FatFsResult.NoPath:
                    return DeviceTftpErrorKind.FileNotFound;
                case FatFsResult.InvalidName:
                    return DeviceTftpErrorKind.InvalidName;
                case FatFsResult.IntErr:
                case FatFsResult.Denied:
                case FatFsResult.Exist:
                case FatFsResult.InvalidObject:
                case FatFsResult.InvalidDrive:
                case FatFsResult.NotEnabled:
                    return DeviceTftpErrorKind.Unknown;
                case FatFsResult.DiskErr:
                case FatFsResult.NotReady:
                case FatFsResult.NoFilesystem:
                    return DeviceTftpErrorKind.StorageFault;
                case FatFsResult.WriteProtected:
                    return DeviceTftpErrorKind.AccessViolation;
                case FatFsResult.TooManyOpenFiles:
                    return DeviceTftpErrorKind.TooManyOpenFiles;
                case FatFsResult.Locked:
                    return DeviceTftpErrorKind.FileLocked;
            }
            // Values not listed above, including numbers outside the enum, end as Unknown without
            // consulting the markers or the code.
            return DeviceTftpErrorKind.Unknown;
        }
        // The first marker found wins, so text containing both "disk full" and "platform in
        // motion" classifies as PlatformInMotion.
        if (Has(message, SourceNotAuthorizedMarker)) return DeviceTftpErrorKind.SourceNotAuthorized;
        if (Has(message, PlatformInMotionMarker)) return DeviceTftpErrorKind.PlatformInMotion;
        if (Has(message, DeviceBusyMarker)) return DeviceTftpErrorKind.DeviceBusy;
        if (Has(message, IncompleteTransferMarker)) return DeviceTftpErrorKind.IncompleteTransfer;
        if (Has(message, OutOfMemoryMarker)) return DeviceTftpErrorKind.OutOfMemory;
        if (Has(message, DiskFullMarker)) return DeviceTftpErrorKind.DiskFull;
        DeviceTftpErrorKind result;
        // Reached only when no FatFs result and no marker decided; codes other than 1, 2 and 3 (0
        // included) give Unknown.
        switch (code)
        {
            case 1:
                result = DeviceTftpErrorKind.FileNotFound;
                break;
            case 2:
                result = DeviceTftpErrorKind.AccessViolation;
                break;
            case 3:
                result = DeviceTftpErrorKind.DiskFull;
                break;
            default:
                result = DeviceTftpErrorKind.Unknown;
                break;
        }
        return result;
    }

    private static bool Has(string message, string marker)
    {
        return message.Contains(marker, StringComparison.OrdinalIgnoreCase);
    }

    private static FatFsResult? TryParseFatFsResult(string message)
    {
        if (string.IsNullOrEmpty(message))
            return null;
        Match match = FatFsResultPattern().Match(message);
        if (!match.Success)
            return null;
        // Digit runs too long for int fail here and yield null. A successful cast does not check
        // that the number is a defined enum member.
        if (!int.TryParse(match.Groups[1].Value, out var number))
            return null;
        return (FatFsResult)number;
    }

    private static string ToFatFsName(FatFsResult result)
    {
        // An undefined value n renders as "FRESULT=n" instead of an FR_ name.
        if (!Enum.IsDefined(typeof(FatFsResult), result))
            return "FRESULT=" + ((int)result).ToString();
        return "FR_" + ToSnakeUpper(result.ToString());
    }

    /// <summary>
    /// Puts an underscore before every capital after the first and upper-cases everything, so
    /// "TooManyOpenFiles" becomes "TOO_MANY_OPEN_FILES".
    /// </summary>
    private static string ToSnakeUpper(string name)
    {
        StringBuilder sb = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]))
                sb.Append('_');
            sb.Append(char.ToUpperInvariant(name[i]));
        }
        return sb.ToString();
    }
}
