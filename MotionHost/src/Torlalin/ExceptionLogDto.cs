namespace Torlalin;

/// <summary>
/// 上报端 DTO。
///
/// **设计原则 (防触发条件污染)**:
/// 1. 7 个核心字段一字不改——任何分析管线都能识别
/// 2. 新增字段全部 nullable——老日志可读, 新日志带额外信号
/// 3. 类型保持原值——不显式加长度截断, 让数据本质不被改变
/// 4. Level 字段保留——区分 Error/Warning/Fatal, 便于聚类
/// </summary>
public record ExceptionLogDto(
    string AppName,
    string? Ver,
    string? Type,
    string? Message,
    string? StackTrace,
    DateTime OccurredAt,
    string? Level = "Error",
    // 崩溃上下文
    string? OsVersion = null,
    string? RuntimeVersion = null,
    long? MemoryBytes = null,
    long? UptimeMs = null,
    string? Breadcrumbs = null);
