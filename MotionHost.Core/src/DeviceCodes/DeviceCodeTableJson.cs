/*
 * Turns the text of a code file into a DeviceCodeTable. The two public methods only choose the
 * array name. TryParse finds that array in the root object, keeps each object whose Code parses as
 * 0x-prefixed hex, and takes Name, Message and MessageCN as strings. Blank input, a missing array
 * and malformed JSON all give the shared empty table.
 */
using System.Globalization;
using System.Text.Json;

namespace MotionHost.Core.DeviceCodes;

/// <summary>
/// 读取设备码表文件: {FileType, FileVersion, FirmwareVersion, Faults|Warnings: [{Code: "0x…", Name,
/// Message, MessageCN}]}. 文件缺失或格式不对时得到空表, 不抛异常.
/// </summary>
public static class DeviceCodeTableJson
{
    public static DeviceCodeTable TryParseFaults(string json) => TryParse(json, "Faults");

    public static DeviceCodeTable TryParseWarnings(string json) => TryParse(json, "Warnings");

    private static DeviceCodeTable TryParse(string json, string arrayName)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return DeviceCodeTable.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            // Names are matched without regard to case, so "faults" also counts; a value under the
            // name that is not an array also gives the empty table.
            if (!TryGetProperty(document.RootElement, arrayName, out var array) || array.ValueKind != JsonValueKind.Array)
            {
                return DeviceCodeTable.Empty;
            }

            var entries = new List<DeviceCodeEntry>();
            foreach (var item in array.EnumerateArray())
            {
                // An item that is not an object or lacks a readable code is skipped, and the rest
                // of the table is still built.
                if (item.ValueKind != JsonValueKind.Object || !TryGetProperty(item, "Code", out var codeElement) || !TryParseCode(codeElement, out var code))
                {
                    continue;
                }
                entries.Add(new DeviceCodeEntry(code, Text(item, "Name"), Text(item, "Message"), Text(item, "MessageCN")));
            }
            return new DeviceCodeTable(entries);
        }
        catch (JsonException ex)
        {
            Serilog.Log.Warning(ex, "Device code table {Name} is malformed; using an empty table", arrayName);
            return DeviceCodeTable.Empty;
        }
    }

    /// <summary>码写成 "0x00000001" 形式的十六进制文本.</summary>
    private static bool TryParseCode(JsonElement element, out uint code)
    {
        code = 0;
        // A code given as a JSON number has no text and is rejected. "0X1F" is accepted as 31, and
        // more than eight hex digits overflow uint and fail.
        var text = element.ValueKind == JsonValueKind.String ? element.GetString()!.Trim() : "";
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);
    }

    private static string Text(JsonElement item, string name)
        => TryGetProperty(item, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        // If names differ only in case, the first in document order wins.
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
