/*
 * Runs the unattended acceptance mode when the process is started with --e2e, and decides the
 * process exit code. RunAndExitAsync reads the selectors, waits until the UI is idle, then either
 * prints the scenario list or calls RunCoreAsync. RunCoreAsync connects the device if needed,
 * probes hardware readiness, narrows the scenario list, runs it and writes the report. Every path
 * ends in RunAndExitAsync, which flushes the log, sets the exit code, asks the host to shut down
 * and forces an exit after five seconds as a fallback.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MotionHost.Core;
using Prism.Ioc;
using Serilog;

namespace MotionHost.E2E
{
    /// <summary>
    /// <c>--e2e</c> 无人值守验收介入点(补完计划方案 §4.1)。
    /// </summary>
    public static class E2ECommandLine
    {
        /// <summary>
        /// Exit codes: 0 means every selected scenario passed, or --list ran, or nothing was
        /// selected. 1 means at least one scenario failed or the run threw. 2 means the device or
        /// hardware was not ready and no scenario ran.
        /// </summary>
        internal const int ExitAllPassed = 0;
        internal const int ExitHasFailures = 1;
        internal const int ExitHardwareNotReady = 2;
        /// <summary>
        /// Unlike the three above, this constant is public, so it can be used outside this
        /// assembly.
        /// </summary>
        public const int ExitAnotherInstanceRunning = 3;

        /// <summary>进程参数里有没有 <c>--e2e</c>。</summary>
        public static bool IsRequested(System.Collections.Generic.IReadOnlyList<string> args)
            => args.Any(a => string.Equals(a, "--e2e", System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// <c>--list</c>: 只枚举场景清单(名称 + 章节 + 硬件闸门), 不连设备、不跑任何场景。
        /// 配合 <c>--filter</c>/<c>--only</c> 可以先确认选择器会选中哪些。
        /// </summary>
        internal static bool WantsList(System.Collections.Generic.IReadOnlyList<string> args)
            => args.Any(a => string.Equals(a, "--list", System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// <c>--list</c> 的实现: 逐条打印场景清单(序号 · 章节 · 闸门), 标出本次选择器命中的场景。
        /// 可选把清单写到文件(<paramref name="listPath"/>), 方便离线比对/核对验收覆盖面。
        /// </summary>
        private static void ListScenarios(string filter, string only, string listPath)
        {
            IReadOnlyList<E2EScenario> all = E2EManifest.BuildScenarios();
            // With no selector, SelectScenarios returns the whole list, so every row is marked as
            // a hit.
            HashSet<E2EScenario> selected = new(SelectScenarios(all, filter, only));

            Log.Information("[E2E-CLI] 场景清单 (共 {Count} 条{Filter}):",
                all.Count, filter == null && only == null ? "" : ", 命中的标 ★");
            foreach (E2EScenario s in all)
            {
                // Scenarios that need no hardware get an empty suffix, so only gated ones show a
                // bracketed requirement.
                string hw = s.RequiredHardware == E2EHardware.None ? "" : $"  [需要 {s.RequiredHardware}]";
                // The -5 alignment pads the chapter to five characters, left-aligned, so names
                // line up for chapters such as "5.15".
                Log.Information("[E2E-CLI]   {Hit} {Chapter,-5} {Name}{Hw}", selected.Contains(s) ? "★" : " ",
                    s.Chapter, s.Name, hw);
            }
            // Here listPath is the --report value, so in --list mode that argument names the list
            // file instead of a report.
            if (listPath != null)
            {
                // 稳定的制表符分隔格式, 后人拿 diff 工具就能比较两次 --list 的差异。
                File.WriteAllLines(listPath, all.Select(s => $"{s.Chapter}\t{s.Name}\t{s.RequiredHardware}"));
                Log.Information("[E2E-CLI] 清单已写入 {Path}", listPath);
            }
        }

        /// <summary>
        /// 按 <c>--filter</c>(章节前缀) 和 <c>--only</c>(逗号分隔的章节号, 精确匹配)
        /// 从全量清单里挑出要跑的场景。两个选择器可以叠加使用; 都不给就等于全量。
        /// 单条 <c>--only 5.15</c> 就能只验证 5.15, 省得每次都把整章跑一遍。
        /// </summary>
        internal static IReadOnlyList<E2EScenario> SelectScenarios(IReadOnlyList<E2EScenario> scenarios,
            string filter, string only)
        {
            // The query stays deferred until ToList, and the two Where clauses combine as AND.
            // Example: filter "5" with only "5.15,6.1" keeps just 5.15.
            System.Collections.Generic.IEnumerable<E2EScenario> q = scenarios;

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The filter is a plain prefix match, so "5.1" also selects "5.15" and "5.19". Use
                // --only for an exact chapter.
                q = q.Where(s => MatchesFilter(s, filter));
            }
            if (!string.IsNullOrWhiteSpace(only))
            {
                // Entries are trimmed and empty entries are dropped, so "5.15, 5.16," gives {5.15,
                // 5.16}. Matching ignores case.
                HashSet<string> chapters = new(only.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries),
                    System.StringComparer.OrdinalIgnoreCase);
                q = q.Where(s => chapters.Contains(s.Chapter));
            }
            return q.ToList();
        }

        /// <summary>
        /// <c>--e2e</c> 的总入口: 等应用界面装配完毕 → 连设备 → 跑全部场景 →
        /// 写报告 → 退出码 → 进程退出。
        /// </summary>
        public static async Task RunAndExitAsync(IE2EHost host, IContainerProvider container, IReadOnlyList<string> args)
        {
            int exitCode;
            // ValueOf returns null when a flag is absent, and the logs below show that case as
            // "(全部)" or "(默认目录)".
            string filter = ValueOf(args, "--filter");
            string only = ValueOf(args, "--only");
            string reportPath = ValueOf(args, "--report");
            Log.Information("[E2E-CLI] 无人值守验收开始 (filter={Filter}, only={Only}, report={Report})",
                filter ?? "(全部)", only ?? "(全部)", reportPath ?? "(默认目录)");

            // 等窗口装配 + 区域加载完成: 场景算子同步跑在 UI 线程上, 同时
            // MtcWorkspaceViewModel 的编辑器配方缓存(导出核对/修改 S06 手动参数要读)
            // 是区域实例自带的 —— 不等到这一刻就拿不到。
            await host.YieldToIdleAsync();
            Log.Information("[E2E-CLI] 界面已装配完毕(Dispatcher 空闲), 开始跑场景");

            try
            {
                // --list is handled before any device work, so listing never connects or runs
                // scenarios.
                if (WantsList(args))
                {
                    ListScenarios(filter, only, reportPath);
                    exitCode = ExitAllPassed;
                }
                else
                {
                    exitCode = await RunCoreAsync(host, container, args, filter, reportPath);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "[E2E-CLI] 验收过程异常中止");
                // Any exception from listing or running is turned into exit code 1, so the
                // shutdown steps below still run.
                exitCode = ExitHasFailures;
            }

            Log.Information("[E2E-CLI] 退出, exit code = {ExitCode}", exitCode);
            // The log is flushed before Shutdown, because the forced Environment.Exit below could
            // otherwise lose buffered entries.
            await Log.CloseAndFlushAsync();
            // The code is also stored in Environment.ExitCode, so a normal shutdown reports the
            // same value as the forced exit.
            System.Environment.ExitCode = exitCode;
            host.Shutdown(exitCode);

            // 兜底: 非后台线程不保证响应 Shutdown, 5 秒后硬退, 进程绝不能因此卡住不退出。
            _ = Task.Run(async () =>
            {
                await Task.Delay(System.TimeSpan.FromSeconds(5));
                // Runs only if the process is still alive five seconds after Shutdown was
                // requested.
                System.Environment.Exit(exitCode);
            });
        }

        internal static async Task<int> RunCoreAsync(IE2EHost host, IContainerProvider container,
            IReadOnlyList<string> args, string filter, string reportPath)
        {
            MotionBase motionBase = container.Resolve<MotionBase>();
            string device = ValueOf(args, "--device");

            // Connection comes first because HardwareReadyCheck probes through the connected
            // device.
            if (!await EnsureConnectedAsync(motionBase, device))
            {
                Log.Error("[E2E-CLI] 下位机未连上, 整轮未执行");
                return ExitHardwareNotReady;
            }

            HardwareReadyCheck.HardwareReadyResult hw = await HardwareReadyCheck.ProbeAsync(container);
            if (!hw.Proceed)
            {
                Log.Error("[E2E-CLI] 硬件未就绪, 整轮未执行");
                return ExitHardwareNotReady;
            }

            // 场景选择器(§13.1 条目 2): --filter/--only 只跑部分场景。
            // 单条 `--only 5.15` 就能只验证 5.15, 不必把整章 5.15~5.19 都跑一遍。
            // 注意: --list 不落到这里(RunAndExitAsync 里已经分流), 到这里的都是真要跑的。
            IReadOnlyList<E2EScenario> scenarios = E2EManifest.BuildScenarios();
            // --only is read again from args here, because the caller passes only the filter and
            // the report path.
            string only = ValueOf(args, "--only");
            if (!string.IsNullOrWhiteSpace(filter) || !string.IsNullOrWhiteSpace(only))
            {
                scenarios = SelectScenarios(scenarios, filter, only);
                Log.Information("[E2E-CLI] 按 --filter {Filter} / --only {Only} 过滤后剩 {Count} 条场景",
                    filter ?? "(无)", only ?? "(无)", scenarios.Count);
                if (scenarios.Count == 0)
                {
                    // An empty selection counts as success (exit 0) instead of a hardware or
                    // failure exit.
                    Log.Warning("[E2E-CLI] 过滤后一条场景都不剩, 按「全部通过」处理");
                    return ExitAllPassed;
                }
            }

            // The probe result is stored on the context, so scenarios can check which hardware the
            // probe reported.
            var context = new E2EContext(motionBase, container, host) { Hardware = hw };
            System.Collections.Generic.IReadOnlyList<E2EResult> results =
                await E2ERunner.RunAsync(scenarios, context, System.Threading.CancellationToken.None);

            E2ERunner.WriteReport(results, reportPath);
            return ExitCodeFor(results);
        }

        /// <summary>一条场景是否命中 <c>--filter</c>(章节前缀, 不区分大小写)。</summary>
        internal static bool MatchesFilter(E2EScenario scenario, string filter)
            => scenario.Chapter.StartsWith(filter, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only Failed outcomes make the exit code 1. Any other outcome still allows exit 0.
        /// </summary>
        internal static int ExitCodeFor(System.Collections.Generic.IReadOnlyList<E2EResult> results)
            => results.Any(r => r.Outcome == E2EOutcome.Failed) ? ExitHasFailures : ExitAllPassed;

        /// <summary>
        /// 没连上就自己连: <c>--device &lt;上位机IP:端口&gt;/&lt;下位机IP:端口&gt;[/&lt;TFTP端口&gt;]</c>。
        /// 这样无人在场时也不必手动建连。
        /// </summary>
        private static async Task<bool> EnsureConnectedAsync(MotionBase motionBase, string device)
        {
            // An existing connection is reused as it is, and --device is ignored in that case.
            if (motionBase.IsConnected)
            {
                Log.Information("[E2E-CLI] 已处于连接状态, 直接开跑");
                return true;
            }

            ManuallyAddedDeviceConnectionInfo info = ParseDevice(device);
            if (info == null)
            {
                Log.Error("[E2E-CLI] 未连接且没有可用的设备地址。请加 --device <上位机IP:端口>/<下位机IP:端口>[/<TFTP端口>], "
                          + "例如 --device 192.168.1.200:10010/192.168.1.150:10000/10069");
                return false;
            }

            Log.Information("[E2E-CLI] 尚未连接, 主动发起连接 (host {HostIp}:{HostPort} → 下位机 {Ip}:{Port}, tftp {Tftp})…",
                info.HostIP, info.HostPort, info.MotionBaseIP, info.MotionBasePort, info.TFTPPort);
            // Connect is not awaited here. Success is detected by polling IsConnected below.
            motionBase.Connect(info);

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            while (!motionBase.IsConnected)
            {
                // Polls every 200 ms for up to 30 s. A timeout returns false without its own log
                // line, and the caller logs the failure and returns exit code 2.
                if (sw.ElapsedMilliseconds > 30_000)
                {
                    return false;
                }
                await Task.Delay(200);
            }
            Log.Information("[E2E-CLI] 已连接, 耗时 {Elapsed}ms", sw.ElapsedMilliseconds);
            // 连通后给下位机一点时间初始化(读参数要用), 同时让「设备已连上」不再是隐含前提(§13.1 条目 7)。
            await Task.Delay(2_000);
            return true;
        }

        internal static ManuallyAddedDeviceConnectionInfo ParseDevice(string device)
        {
            if (string.IsNullOrWhiteSpace(device))
            {
                return null;
            }
            // Empty segments are dropped, so "a:1//b:2" still counts as two parts.
            string[] parts = device.Split('/', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            // Exactly two or three parts are accepted: host endpoint, device endpoint and an
            // optional TFTP port. Anything else yields null.
            if (parts.Length is < 2 or > 3)
            {
                return null;
            }
            if (!TryParseEndpoint(parts[0], out string hostIp, out int hostPort)
                || !TryParseEndpoint(parts[1], out string motionBaseIp, out int motionBasePort))
            {
                return null;
            }
            int tftpPort = 69;
            // A third segment that is not an integer rejects the whole value, not just the TFTP
            // port.
            if (parts.Length == 3 && !int.TryParse(parts[2], out tftpPort))
            {
                return null;
            }
            return new ManuallyAddedDeviceConnectionInfo(hostIp, hostPort, motionBaseIp, motionBasePort, tftpPort);
        }

        internal static string ValueOf(IReadOnlyList<string> args, string key)
        {
            // The loop stops one short of the end, so a flag given as the last argument has no
            // value and returns null. If a flag repeats, its first occurrence wins.
            for (var i = 0; i < args.Count - 1; i++)
            {
                if (string.Equals(args[i], key, System.StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        internal static bool TryParseEndpoint(string text, out string ip, out int port)
        {
            ip = "";
            port = 0;
            int colon = text.LastIndexOf(':');
            // Rejects text with no colon (-1), an empty address before the colon (0), and a colon
            // with no port after it.
            if (colon <= 0 || colon == text.Length - 1)
            {
                return false;
            }
            ip = text[..colon];
            // The address part must pass IPAddress.TryParse, so host names are rejected.
            return IPAddress.TryParse(ip, out _) && int.TryParse(text[(colon + 1)..], out port);
        }
    }
}
