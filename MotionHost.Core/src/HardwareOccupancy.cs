/*
 * Keeps a process-wide table of which owner token holds each exclusive hardware resource, guarded
 * by one lock. TryAcquire checks a whole set before registering any of it, so a request either
 * takes every resource or none. Release and ReleaseAll remove only entries held by the given
 * token. Changed is raised after the lock is released and only when an acquire succeeds or a
 * removal happens. FormatConflict turns a resource and an owner name key into a localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MotionHost.Core;

/// <summary>可联动的独占硬件资源.</summary>
public enum HardwareResource
{
    /// <summary>运动平台.</summary>
    Platform,

    /// <summary>转台.</summary>
    Turntable,

    /// <summary>外部输入/输出IO联动.</summary>
    ExternalIO,
}

/// <summary>
/// 跨设备硬件独占登记表(进程级单例),防止不同设备同时占用同一硬件资源.
/// </summary>
public sealed class HardwareOccupancy
{
    // key = 被占用资源,value = (占用者令牌,占用者名称key)
    private readonly Dictionary<HardwareResource, (object Owner, string OwnerNameKey)> _owners = new();
    /// <summary>
    /// Every read and write of _owners takes this lock, so acquire, release and query never see a
    /// half-updated table.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>单例(跨设备共享).</summary>
    public static HardwareOccupancy Default { get; } = new HardwareOccupancy();

    /// <summary>占用发生变化时触发.</summary>
    public event EventHandler Changed;

    /// <summary>
    /// 原子地申请一组硬件资源(满足则全部登记,任一被他人占用则整组失败且不登记).
    /// </summary>
    public bool TryAcquire(object owner, string ownerNameKey, out HardwareResource conflict, params HardwareResource[] resources)
    {
        // The first pass only checks. If the last resource conflicts, the earlier ones are still
        // unregistered. A resource already held by the same token, compared by reference, passes.
        lock (_lock)
        {
            foreach (var r in resources)
            {
                if (_owners.TryGetValue(r, out var o) && o.Owner != owner)
                {
                    conflict = r;
                    return false;
                }
            }

            foreach (var r in resources)
            {
                // Re-acquiring overwrites the stored name key, and a resource listed twice is
                // simply written twice.
                _owners[r] = (owner, ownerNameKey);
            }
        }

        // An out parameter must be assigned, so callers should read conflict only when false is
        // returned; Changed fires even for an empty resource list.
        conflict = HardwareResource.Platform;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>释放.</summary>
    /// <param name="owner">The owner.</param>
    /// <param name="resource">The resource.</param>
    public void Release(object owner, HardwareResource resource)
    {
        bool changed;
        lock (_lock)
        {
            // Short-circuiting means Remove runs only for an entry owned by this token, so
            // releasing a free resource or another token's resource raises no event.
            changed = _owners.TryGetValue(resource, out var o) && o.Owner == owner && _owners.Remove(resource);
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>释放该令牌登记的全部资源.</summary>
    public void ReleaseAll(object owner)
    {
        var changed = false;
        lock (_lock)
        {
            // ToList snapshots the matching keys before any removal, so the loop never edits the
            // dictionary it is enumerating.
            foreach (var r in _owners.Where(kv => kv.Value.Owner == owner).Select(kv => kv.Key).ToList())
            {
                changed |= _owners.Remove(r);
            }
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>只读查询:是否被其他令牌占用(不申请).</summary>
    public bool IsOccupiedByOther(HardwareResource resource, object owner, out string ownerNameKey)
    {
        lock (_lock)
        {
            // Holding by the same token counts as free, and the name key is null when false is
            // returned.
            if (_owners.TryGetValue(resource, out var o) && o.Owner != owner)
            {
                ownerNameKey = o.OwnerNameKey;
                return true;
            }

            ownerNameKey = null;
            return false;
        }
    }

    // GetResource 为空时返回资源 key 自身,保证不抛异常.
    /// <summary>Formats the conflict.</summary>
    /// <param name="resource">The resource.</param>
    /// <param name="ownerNameKey">The owner name key.</param>
    public static string FormatConflict(HardwareResource resource, string ownerNameKey) =>
        string.Format(
            (ResourcesProvider.GetResource?.Invoke("LangResHardwareOccupied") as string) ?? "{0}正被「{1}」占用.",
            Localize(ResourceNameKey(resource)),
            Localize(ownerNameKey));

    /// <summary>
    /// An undefined enum value falls back to its name, so (HardwareResource)7 yields "7".
    /// </summary>
    private static string ResourceNameKey(HardwareResource resource) => resource switch
    {
        HardwareResource.Platform => "LangResPlayPlatform",
        HardwareResource.Turntable => "LangResTurntable",
        HardwareResource.ExternalIO => "LangResExternalIO",
        _ => resource.ToString(),
    };

    /// <summary>
    /// With no provider, or a null or non-string lookup result, the key itself is shown:
    /// Localize("LangResTurntable") returns "LangResTurntable". A null key gives an empty string.
    /// </summary>
    private static string Localize(string key) => key is null
        ? string.Empty
        : (ResourcesProvider.GetResource?.Invoke(key) as string) ?? key;
}
