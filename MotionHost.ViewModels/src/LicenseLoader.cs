/*
 * Loads and checks a license file in the background. Start queues Load once on the thread pool and
 * keeps the resulting task, and WhenReadyAsync lets callers wait for it without seeing its
 * exceptions. Load reads the JSON file from the user's application-data folder and requires its
 * device id to equal the platform's. It then verifies the RSA signature over the status text, and
 * only after both checks sets LicenseStatus.Default. Any failed step leaves Default as it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MotionHost.ViewModels.CrossPlatform;
using Serilog;
using ValteNo.CommonModule;
using ValteNo.CommonModule.Json;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 在后台异步读 License.lic，避免界面首帧被同步读取卡住。
    /// 启动期调 <see cref="Start"/>；需要 LicenseStatus.Default 就绪时调 <see cref="WhenReadyAsync"/>。
    /// </summary>
    public static class LicenseLoader
    {
        public static string CurrentLicenseFile { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Torlalin", "MotionHost", "License.lic");

        private static readonly string
            PublicKey = "<RSAKeyValue><Modulus>w+Yxwtq3N7fEMBY+3nLie1ImH1MPhsixMtQU9ewQbzx3eWIPzLe01lDt+a10Bgg8edRNv7HY/St2Xi1MNw4ulWXoFwmLNZ2jcBR6K9RQQKueNv5aGlhvkJZ1g8sAVcCX/bF3zTeV6THEVfWr6gBdyLi3e1jiVByhXp9PXRxJlX/HJ/3pYj0TammZY17DNR/bvzhGD+XspwvkDesN+v20vSdvAMMzM1U1h/W4Wjet2jDwoQTvsZkZYW4GgOTIVRWlyrkHqhInobCCPDfMTiFLto6/bwOxxECI1xTLo9L93ktWbwVzlh4fPEblrshM+p2dJhz7uq2DAUFRufwp+OfafQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static Task? LoadingTask { get; private set; }

        /// <summary>幂等启动；重复调返回同一 task。放任务后立即返回，不阻塞调用方。</summary>
        public static Task Start()
        {
            // The null-coalescing assignment keeps the first task, so later calls return it
            // instead of starting another read.
            LoadingTask ??= Task.Run(Load);
            return LoadingTask;
        }

        /// <summary>
        /// 若读取仍在进行，等待读取完成后再返回；未启动或已就绪则不等待。
        /// 读取异常被吞掉，防止后续调用方在 UI 线程上抛错。
        /// </summary>
        public static Task WhenReadyAsync()
        {
            var t = LoadingTask;
            // A finished task yields CompletedTask whether it faulted or not, so a stored fault is
            // never rethrown from here.
            return t is null || t.IsCompleted ? Task.CompletedTask : AwaitCoreAsync(t);
        }

        internal static async Task AwaitCoreAsync(Task t)
        {
            try { await t; }
            catch (Exception ex) { Log.Warning(ex, "LicenseLoader.LoadingTask threw while awaiting."); }
        }

        public static void Load()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // A missing file is not treated as an error. Load returns without changes, and
                // only the total time is noted.
                if (File.Exists(CurrentLicenseFile))
                {
                    LicenseFile licenseFile = CurrentLicenseFile.FromJsonFile<LicenseFile>();
                    // A file without a status block ends the load early. The finally block still
                    // records the elapsed time.
                    if (licenseFile.LicenseStatus is null) return;

                    var gsw = Stopwatch.StartNew();
                    string deviceId = CurrentPlatform.GetDeviceId?.Invoke();
                    StartupTimer.Note($"LicenseLoader: CurrentPlatform.GetDeviceId (WMI x2) 耗时 {gsw.ElapsedMilliseconds}ms");
                    // device id
                    if (licenseFile.LicenseStatus.DeviceId != deviceId) return;
                    // verify
                    if (!RSAHelper.VerifyWithPublicKey(PublicKey, licenseFile.LicenseStatus.ToString(), licenseFile.Signature))
                        return;
                    // Reached only when the device ids match and the signature over
                    // LicenseStatus.ToString() verifies. That text must therefore be rebuilt
                    // exactly as it was when signed.
                    LicenseStatus.Default = licenseFile.LicenseStatus;
                }
            }
            catch (Exception e)
            {
                // Read, parse and verify exceptions end here as a warning, so they do not fault
                // LoadingTask.
                Log.Warning(e, "Failed to load license.");
            }
            finally
            {
                StartupTimer.Note($"LicenseLoader.Load 总耗时 {sw.ElapsedMilliseconds}ms");
            }
        }
    }
}
