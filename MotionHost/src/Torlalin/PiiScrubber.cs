/*
 * Replaces identifying values in free text with placeholder tags while keeping the rest of the
 * message intact. Scrub applies a fixed sequence of compiled regexes and one plain string
 * replacement, each pass working on the previous pass's output, so the order of passes decides
 * which pattern claims a span first. The only shared state is the read-only regex set and a
 * machine name read once at type initialization.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Torlalin;

/// <summary>
/// PII 脱敏工具。静态类，纯函数，无状态，可任意调用。
///
/// **核心设计原则**:
/// 1. 保留错误聚类所需的结构特征 (文件扩展名、HTTP 状态码、exception 类型名)
/// 2. 抹除用户身份标识 (用户名、机器名、邮箱、手机号、IP、MAC、URL 凭据、Token、密码)
/// 3. 替换而不删除 — 标记 &lt;USER&gt; 而非空白，便于人类读者知道"这里原本有路径"
///
/// **示例**:
/// - "访问 C:\Users\xxx\Desktop\XXX.jpg 时异常" → "访问 C:\Users\&lt;USER&gt;\Desktop\XXX.jpg 时异常"
/// - "https://user:pw@host/path?key=val" → "https://&lt;REDACTED&gt;@host/path?key=val"
/// - "邮件 user@example.com 发送失败" → "邮件 &lt;EMAIL&gt;@example.com 发送失败"
/// </summary>
public static class PiiScrubber
{
    /// <summary>
    /// Any exception from the getter yields an empty string, which later switches off the host-name
    /// pass instead of failing type initialization.
    /// </summary>
    private static string TryGet(Func<string> f) { try { return f(); } catch { return ""; } }
    private static readonly string _machineName = TryGet(() => Environment.MachineName);

    /// <summary>
    /// Group 1 keeps the drive and Users folder; only the next path segment, up to a slash or
    /// backslash, is replaced.
    /// </summary>
    private static readonly Regex WindowsUserPath = new(@"(?i)([A-Za-z]:\\Users\\)[^\\/]+", RegexOptions.Compiled);
    private static readonly Regex UnixHomePath    = new(@"(/home/)[^/]+",                   RegexOptions.Compiled);
    private static readonly Regex MacHomePath     = new(@"(/Users/)[^/]+",                  RegexOptions.Compiled);

    private static readonly Regex Email          = new(@"\b[\w.\-+]+@([\w.\-]+\.\w{2,})\b", RegexOptions.Compiled);

    /// <summary>中国大陆手机号 — 1[3-9]开头的11位纯数字。前后加(?&lt;!\d)(?!\d)避免误匹配订单号/订单流水号。</summary>
    private static readonly Regex ChinaMobile    = new(@"(?<!\d)1[3-9]\d{9}(?!\d)", RegexOptions.Compiled);
    /// <summary>中国大陆身份证 — 18位 (17数字+校验位|X)。OCR/dump 场景可能被拿到。</summary>
    private static readonly Regex ChinaIdCard    = new(@"(?<!\d)\d{17}[\dXx](?!\d)", RegexOptions.Compiled);
    /// <summary>MAC 地址 — 6组2位16进制 \[:-\]分隔。网络栈异常常残留本机网卡 MAC。</summary>
    private static readonly Regex MacAddress     = new(@"\b(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b", RegexOptions.Compiled);

    /// <summary>候选 IPv4 — 只匹配形如 d.d.d.d 的文本，然后用 IPAddress.TryParse 做真正校验排除 999.0.0.1。</summary>
    private static readonly Regex Ipv4Candidate  = new(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b", RegexOptions.Compiled);

    /// <summary>
    /// Group 2 is the at sign, so the replacement keeps the scheme and '@' and removes both the
    /// user and the password between them.
    /// </summary>
    private static readonly Regex UrlCreds = new(@"(?i)(https?://)[^:/\s@]+:[^@/\s]+(@)", RegexOptions.Compiled);
    private static readonly Regex Jwt      = new(@"\beyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\b", RegexOptions.Compiled);

    /// <summary>
    /// 已知服务 Token 特征前缀 — 一旦命中即视为凭据，不依赖"纯hex/长"通用规则。
    /// </summary>
    private static readonly Regex TokenPrefix = new(@"\b(?:sk_(?:live|test)_|pk_(?:live|test)_|ghp_|gho_|ghu_|ghs_|ghr_|github_pat_|xox[bpas]-)[A-Za-z0-9_\-]{16,}", RegexOptions.Compiled);
    /// <summary>
    /// Keeps the header name and scheme word; only the whitespace-delimited value after them
    /// becomes &lt;REDACTED&gt;.
    /// </summary>
    private static readonly Regex AuthHeader = new(@"(?i)(authorization\s*:\s*(?:bearer|basic|token))\s+\S+", RegexOptions.Compiled);
    /// <summary>
    /// The value stops at a semicolon, quote or whitespace, so the following connection-string
    /// pairs stay intact.
    /// </summary>
    private static readonly Regex ConnStrPassword = new(@"(?i)\b((?:password|pwd|pass)\s*=\s*)[^;""\s]+", RegexOptions.Compiled);

    /// <summary>对原始文本做 PII 脱敏。输入 null 或空串直接返回。</summary>
    public static string? Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // Credential passes run first, on the raw text, before the email pattern gets a chance to
        // match the 'pw@host' part of a URL.
        text = UrlCreds.Replace(text, "$1<REDACTED>$2");
        text = Jwt.Replace(text, "<JWT>");
        text = TokenPrefix.Replace(text, "<TOKEN>");
        text = AuthHeader.Replace(text, "$1 <REDACTED>");
        text = ConnStrPassword.Replace(text, "$1<REDACTED>");
        text = Email.Replace(text, "<EMAIL>@$1");
        text = ChinaMobile.Replace(text, "<MOBILE>");
        text = ChinaIdCard.Replace(text, "<IDCARD>");
        text = MacAddress.Replace(text, "<MAC>");

        text = Ipv4Candidate.Replace(text, m =>
            IPAddress.TryParse(m.Value, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
                ? "<IP>" : m.Value);

        text = WindowsUserPath.Replace(text, "$1<USER>");
        text = UnixHomePath.Replace(text, "$1<USER>");
        text = MacHomePath.Replace(text, "$1<USER>");
        // Names shorter than four characters are skipped, so a short host name never rewrites
        // fragments of ordinary words; the replacement ignores case, so 'DESK01' also matches
        // 'desk01'.
        if (!string.IsNullOrEmpty(_machineName) && _machineName.Length >= 4)
        {
            text = text.Replace(_machineName, "<HOST>", StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }
}
