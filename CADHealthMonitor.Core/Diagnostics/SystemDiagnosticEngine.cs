/*
 * Runs the fourteen environment checks on a thread-pool task and gathers them into one result with
 * a summary. Each check fills its SystemCheck through Set, which writes status, severity, both
 * messages, the fix and the risk points. Registry reads go through Key, WMI queries through Wmi
 * and folder totals through FolderSize. The loop turns a PlatformNotSupportedException into
 * Skipped and any other exception into Error. The RAM, disk and GPU checks read one
 * SystemEnvironment snapshot taken at the start. The component score is 100 minus the summed risk
 * points, floored at 0.
 */
using System.Globalization;
using System.Management;
using CADHealthMonitor.Core.Detection;
using CADHealthMonitor.Core.Models;
using Microsoft.Win32;

namespace CADHealthMonitor.Core.Diagnostics;

/// <summary>
/// The 14 system environment checks (SYS-001 to SYS-014). Details keys, statuses and severities are
/// the ones CheckTranslations rebuilds its messages from, so values are stored in display form.
/// </summary>
public class SystemDiagnosticEngine
{
    /// <summary>
    /// Binary units: MB is 1,048,576 bytes and GB is 1,073,741,824 bytes, used to scale byte and
    /// kilobyte counts.
    /// </summary>
    private const double MB = 1024.0 * 1024, GB = MB * 1024;

    /// <summary>
    /// Kept newest first, so the first entry whose minimum release the installed value reaches is
    /// the highest version present. For example, release 528449 does not reach 533320 but does
    /// reach 528040, which gives "4.8". A value below 378675 matches no entry, and the default
    /// tuple's null Version becomes "4.5".
    /// </summary>
    private static readonly (int Release, string Version)[] FrameworkReleases =
    {
        (533320, "4.8.1"), (528040, "4.8"), (461808, "4.7.2"), (461308, "4.7.1"), (460798, "4.7"),
        (394802, "4.6.2"), (394254, "4.6.1"), (393295, "4.6"), (379893, "4.5.2"), (378675, "4.5.1")
    };

    /// <summary>
    /// Registry, WMI and recursive folder scans can block, so the whole run goes on the thread
    /// pool. The product argument is used only by the installation check.
    /// </summary>
    public Task<SystemDiagnosticResult> RunAllChecksAsync(AutodeskProduct product) => Task.Run(() =>
    {
        // Collected once, so the RAM, disk and GPU checks see the same snapshot.
        var env = new EnhancedContextCollector().CollectSystemEnvironment();
        // The array order is the order of the checks in the result. Entries that need the snapshot
        // or the product wrap their method in a lambda; the others pass the method group directly.
        var checks = new (string Id, string Name, string NameEn, SystemCheckCategory Category, Action<SystemCheck> Run)[]
        {
            ("SYS-001", "الذاكرة المتاحة", "Available RAM", SystemCheckCategory.Memory, c => CheckRam(c, env)),
            ("SYS-002", "مساحة القرص", "Disk Space", SystemCheckCategory.Disk, c => CheckDisk(c, env)),
            ("SYS-003", "تحجيم الشاشة DPI", "Display DPI Scaling", SystemCheckCategory.Display, CheckDpi),
            ("SYS-004", "إعدادات TDR لبطاقة الرسوميات", "GPU TDR Settings", SystemCheckCategory.Graphics, CheckTdr),
            ("SYS-005", "إصدار .NET Framework", ".NET Framework Version", SystemCheckCategory.Runtime, CheckDotNet),
            ("SYS-006", "مستوى UAC", "UAC Level", SystemCheckCategory.Security, CheckUac),
            ("SYS-007", "مكافحة الفيروسات", "Antivirus", SystemCheckCategory.Security, CheckAntivirus),
            ("SYS-008", "تحديثات Windows المعلقة", "Pending Windows Updates", SystemCheckCategory.System, CheckPendingUpdates),
            ("SYS-009", "حجم مجلد الملفات المؤقتة", "Temp Folder Size", SystemCheckCategory.Disk, CheckTemp),
            ("SYS-010", "ملف الترحيل", "Page File", SystemCheckCategory.Memory, CheckPageFile),
            ("SYS-011", "تعريف بطاقة الرسوميات", "GPU Driver", SystemCheckCategory.Graphics, c => CheckGpu(c, env)),
            ("SYS-012", "مدة تشغيل النظام", "System Uptime", SystemCheckCategory.System, CheckUptime),
            ("SYS-013", "سلامة التثبيت", "Installation Integrity", SystemCheckCategory.Product, c => CheckInstall(c, product)),
            ("SYS-014", "حجم ملف تعريف المستخدم", "User Profile Size", SystemCheckCategory.Product, CheckProfile),
        };

        var result = new SystemDiagnosticResult { CheckedAt = DateTime.Now };
        foreach (var (id, name, nameEn, category, run) in checks)
        {
            // Identity and category are filled before the check runs, so they survive even when it
            // throws.
            var check = new SystemCheck { Id = id, Name = name, NameEn = nameEn, Category = category };
            try
            {
                // A check can add Details entries before it throws; those stay, and the catch
                // blocks overwrite only the outcome fields.
                run(check);
            }
            catch (PlatformNotSupportedException)
            {
                // Skipped carries severity None, so Set assigns no risk points and the score is
                // not lowered.
                Set(check, CheckStatus.Skipped, CheckSeverity.None,
                    "تم تخطي الفحص: يقرأ بيانات Windows (السجل أو WMI أو Program Files) غير المتاحة على هذا النظام",
                    "Skipped: this check reads Windows data (registry, WMI or Program Files) that this system does not provide");
            }
            catch (Exception ex)
            {
                Logger.Error($"System check {id} failed", ex);
                // The exception message goes into both texts. Error status also yields zero risk
                // points, because Set scores only Warning and Failed.
                Set(check, CheckStatus.Error, CheckSeverity.None, $"تعذّر إجراء الفحص: {ex.Message}", $"The check could not run: {ex.Message}");
            }
            // Every check is added whatever its outcome, so TotalChecks equals the array length.
            result.Checks.Add(check);
        }

        var all = result.Checks;
        // For example, two Medium warnings (6 + 6) and one High failure (12) give 24 points, so
        // the score is 76. Three Critical failures and four High ones give 108, which is floored
        // to 0.
        var risk = all.Sum(c => c.RiskPoints);
        result.Summary = new SystemDiagnosticSummary
        {
            TotalChecks = all.Count,
            PassedCount = all.Count(c => c.Status == CheckStatus.Passed),
            WarningCount = all.Count(c => c.Status == CheckStatus.Warning),
            FailedCount = all.Count(c => c.Status == CheckStatus.Failed),
            InfoCount = all.Count(c => c.Status == CheckStatus.Info),
            SkippedCount = all.Count(c => c.Status == CheckStatus.Skipped),
            TotalRiskPoints = risk,
            AutoFixableCount = all.Count(c => !string.IsNullOrEmpty(c.AutoFixId)),
            ComponentScore = Math.Max(0, 100 - risk)
        };
        return result;
    });

    private static void CheckRam(SystemCheck c, SystemEnvironment env)
    {
        // The GC measures the machine's memory load only at a collection; a gen-0 one is cheap.
        var gc = GC.GetGCMemoryInfo();
        // Index 0 means no collection has happened yet, so MemoryLoadBytes would not hold a real
        // measurement.
        if (gc.Index == 0)
        {
            GC.Collect(0);
            gc = GC.GetGCMemoryInfo();
        }
        var total = env.TotalRAM_GB;
        // The collector's available figure is preferred. When it is 0 or less, the figure is the
        // GC's total available bytes minus its memory load, in GB to one decimal.
        var avail = env.AvailableRAM_GB > 0 ? env.AvailableRAM_GB : Math.Round((gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes) / GB, 1);
        // Used percent is rounded to an integer. For example, 16 GB total with 2.4 GB available
        // gives 13.6 × 100 / 16 = 85, which raises a High warning. A zero total gives 0% instead
        // of dividing by zero.
        var used = total > 0 ? (int)Math.Round((total - avail) * 100 / total) : 0;
        // The same formatted strings go into Details and into both messages, so the translated
        // texts rebuild to the same figures.
        var totalText = F(total);
        var availText = F(avail);
        var usedText = $"{used}%";
        c.Details["TotalRAM_GB"] = totalText;
        c.Details["AvailableRAM_GB"] = availText;
        c.Details["UsedPercent"] = usedText;

        if (used >= 90)
            Set(c, CheckStatus.Failed, CheckSeverity.Critical,
                $"الذاكرة المتاحة منخفضة جداً: {availText} GB من {totalText} GB (مستخدم {usedText})", $"Very low available RAM: {availText} GB of {totalText} GB ({usedText} used)",
                "أغلق البرامج غير الضرورية فوراً، أو أعد تشغيل الجهاز، أو قم بزيادة الذاكرة", "Close unnecessary programs immediately, restart the computer or add more RAM");
        else if (used >= 80)
            Set(c, CheckStatus.Warning, CheckSeverity.High,
                $"الذاكرة المتاحة منخفضة: {availText} GB من {totalText} GB (مستخدم {usedText})", $"Low available RAM: {availText} GB of {totalText} GB ({usedText} used)",
                "أغلق بعض البرامج لتحرير الذاكرة", "Close some programs to free memory");
        // A 16 GB machine reports a little less usable memory, hence the rounding up.
        else if (Math.Ceiling(total) < 16)
            Set(c, CheckStatus.Warning, CheckSeverity.Medium,
                $"إجمالي الذاكرة ({totalText} GB) أقل من الموصى به لمنتجات Autodesk (16 GB)", $"Total RAM ({totalText} GB) is below the recommendation for Autodesk products (16 GB)",
                "يُنصح بالترقية إلى 16 GB من الذاكرة على الأقل", "Upgrading to at least 16 GB of RAM is recommended");
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"الذاكرة سليمة: {availText} GB متاحة من {totalText} GB", $"RAM OK: {availText} GB available of {totalText} GB");
    }

    private static void CheckDisk(SystemCheck c, SystemEnvironment env)
    {
        // The collector measures the system drive, which only Windows has; elsewhere the root.
        var free = OperatingSystem.IsWindows() ? env.DiskFreeSpace_GB : Math.Round(new DriveInfo("/").AvailableFreeSpace / GB, 1);
        var freeText = F(free);
        c.Details["SystemFreeGB"] = freeText;
        const string fix = "احذف الملفات القديمة أو قم بتوسيع القرص", fixEn = "Delete old files or extend the disk";

        // Below 10 GB is Failed High (12 points), 10 up to 30 GB is Warning Medium (6), and 30 GB
        // or more passes. Both non-passing cases share the same fix text.
        if (free < 10)
            Set(c, CheckStatus.Failed, CheckSeverity.High, $"مساحة القرص منخفضة جداً: {freeText} GB متاحة", $"Very low disk space: {freeText} GB available", fix, fixEn);
        else if (free < 30)
            Set(c, CheckStatus.Warning, CheckSeverity.Medium, $"مساحة القرص منخفضة: {freeText} GB متاحة", $"Low disk space: {freeText} GB available", fix, fixEn);
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"مساحة القرص سليمة: {freeText} GB متاحة", $"Disk space OK: {freeText} GB available");
    }

    private static void CheckDpi(SystemCheck c)
    {
        using var key = Key(Registry.CurrentUser, @"Control Panel\Desktop\WindowMetrics");
        // 96 DPI is 100%, and integer division truncates. For example, 120 gives 125, 144 gives
        // 150 and 192 gives 200. A missing key or value counts as 96.
        var dpi = Convert.ToInt32(key?.GetValue("AppliedDPI") ?? 96) * 100 / 96;
        c.Details["DPI_Percent"] = dpi.ToString();

        // 101–150% gives Info Low, which scores no risk points. Above 150% gives Warning Medium.
        // At most 100% passes.
        if (dpi > 100)
            Set(c, dpi > 150 ? CheckStatus.Warning : CheckStatus.Info, dpi > 150 ? CheckSeverity.Medium : CheckSeverity.Low,
                $"تحجيم DPI مرتفع ({dpi}%) — قد يسبب مشاكل في واجهة منتجات Autodesk", $"High DPI scaling ({dpi}%) — may cause UI problems in Autodesk products",
                "انقر بزر الفأرة الأيمن على البرنامج > خصائص > التوافق > تغيير إعدادات DPI المرتفعة > تجاوز > النظام",
                "Right-click the app > Properties > Compatibility > Change high DPI settings > Override > System");
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"تحجيم DPI طبيعي ({dpi}%)", $"DPI scaling normal ({dpi}%)");
    }

    private static void CheckTdr(SystemCheck c)
    {
        // Windows uses 2 seconds when TdrDelay is not set.
        using var key = Key(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
        // Because the default is 2, a machine without the value also falls below the threshold of
        // 8 and warns.
        var tdr = Convert.ToInt32(key?.GetValue("TdrDelay") ?? 2);
        c.Details["TdrDelay"] = tdr.ToString();

        if (tdr < 8)
            Set(c, CheckStatus.Warning, CheckSeverity.Medium,
                $"TdrDelay = {tdr} ثانية (منخفض) — قد يسبب تجمد الشاشة أو شاشة سوداء أثناء العمليات الثقيلة",
                $"TdrDelay = {tdr}s (low) — may cause screen freezes or a black screen during heavy operations",
                @"اضبط TdrDelay على 8 أو أكثر في السجل: HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\TdrDelay = 8، ثم أعد تشغيل الجهاز",
                @"Set TdrDelay to 8 or higher in the registry: HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\TdrDelay = 8, then restart the computer");
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"إعدادات TDR سليمة (TdrDelay = {tdr} ثانية)", $"TDR settings OK (TdrDelay = {tdr}s)");
    }

    private static void CheckDotNet(SystemCheck c)
    {
        using var key = Key(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
        const string fix = "قم بتنزيل .NET Framework 4.8.1 وتثبيته من موقع Microsoft", fixEn = "Download and install .NET Framework 4.8.1 from the Microsoft website";
        // The pattern matches only an int, which is how a DWORD value comes back. A missing key, a
        // missing value or any other type all take the Critical path (20 points).
        if (key?.GetValue("Release") is not int release)
        {
            Set(c, CheckStatus.Failed, CheckSeverity.Critical, ".NET Framework 4 غير مثبت — يُنصح بتثبيت 4.8 أو أحدث",
                ".NET Framework 4 is not installed — 4.8+ recommended", fix, fixEn);
            return;
        }

        // The version text comes from the table only; the pass/warn decision below uses the raw
        // release number.
        var ver = FrameworkReleases.FirstOrDefault(r => release >= r.Release).Version ?? "4.5";
        c.Details["FrameworkVersion"] = ver;
        // 528040 is the table's threshold for 4.8, so 4.8 and 4.8.1 pass and anything older warns
        // High.
        if (release >= 528040)
            Set(c, CheckStatus.Passed, CheckSeverity.None, $".NET Framework {ver} ✓", $".NET Framework {ver} ✓");
        else
            Set(c, CheckStatus.Warning, CheckSeverity.High, $".NET Framework {ver} — يُنصح بالتحديث إلى 4.8 أو أحدث",
                $".NET Framework {ver} — update to 4.8+ recommended", fix, fixEn);
    }

    private static void CheckUac(SystemCheck c)
    {
        using var key = Key(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
        // Absent values fall back to UAC on, consent 5 and the secure desktop on, which maps to
        // "Default" and passes.
        var lua = Convert.ToInt32(key?.GetValue("EnableLUA") ?? 1);
        var consent = Convert.ToInt32(key?.GetValue("ConsentPromptBehaviorAdmin") ?? 5);
        var secure = Convert.ToInt32(key?.GetValue("PromptOnSecureDesktop") ?? 1);
        // For example, consent 5 with PromptOnSecureDesktop 0 gives "Notify without dimming", and
        // consent 1 gives "Custom (1)". EnableLUA 0 overrides every consent value.
        var level = lua == 0 ? "Disabled" : consent switch
        {
            0 => "Never notify",
            2 => "Always notify",
            5 => secure == 0 ? "Notify without dimming" : "Default",
            _ => $"Custom ({consent})"
        };
        c.Details["Level"] = level;
        const string fix = "فعّل UAC من إعدادات Windows > التحكم في حساب المستخدم", fixEn = "Enable UAC in Windows Settings > User Account Control";

        // Disabled UAC is Warning Medium. Consent 0 is only Info Low, with no points. Every other
        // level, Custom included, passes.
        if (lua == 0)
            Set(c, CheckStatus.Warning, CheckSeverity.Medium, "UAC معطّل — قد يسبب مشاكل مع بعض منتجات Autodesk",
                "UAC disabled — may cause problems with some Autodesk products", fix, fixEn);
        else if (consent == 0)
            Set(c, CheckStatus.Info, CheckSeverity.Low, "UAC مفعّل لكن الإشعارات معطّلة", "UAC enabled, but notifications are disabled", fix, fixEn);
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"UAC مفعّل ({level})", $"UAC enabled ({level})");
    }

    private static void CheckAntivirus(SystemCheck c)
    {
        const string ns = @"root\Microsoft\Windows\Defender";
        // Both stay null if the Defender namespace cannot be queried, which later reads as Unknown
        // and inactive.
        ManagementBaseObject? status = null;
        string[]? exclusions = null;
        try
        {
            status = Wmi("SELECT AntivirusEnabled, RealTimeProtectionEnabled FROM MSFT_MpComputerStatus", ns).FirstOrDefault();
            exclusions = Wmi("SELECT ExclusionPath FROM MSFT_MpPreference", ns).FirstOrDefault()?["ExclusionPath"] as string[];
        }
        catch (ManagementException ex)
        {
            Logger.Warning($"Windows Defender status not readable: {ex.Message}");
        }
        // Both properties must be boxed true. A null status or a missing or false flag counts as
        // not active.
        var active = status?["AntivirusEnabled"] is true && status["RealTimeProtectionEnabled"] is true;
        c.Details["WindowsDefender"] = status == null ? "Unknown" : active ? "Active" : "Inactive";
        // Any exclusion path containing "Autodesk", in any letter case, counts. No exclusion list
        // at all counts as none.
        var excluded = exclusions?.Any(p => p.Contains("Autodesk", StringComparison.OrdinalIgnoreCase)) == true;
        c.Details["AutodeskExclusions"] = excluded ? "Yes" : "No";
        const string fix = "أضف مجلد Autodesk إلى استثناءات Windows Defender:\nأمان Windows > الحماية من الفيروسات > الإعدادات > الاستثناءات";
        const string fixEn = "Add the Autodesk folder to the Windows Defender exclusions:\nWindows Security > Virus protection > Settings > Exclusions";

        // An unreadable status ("Unknown") lands in this branch too, since active is false.
        if (!active)
            Set(c, CheckStatus.Warning, CheckSeverity.Low, "لم يتم اكتشاف برنامج مكافحة فيروسات (تأكد من وجود حماية نشطة)",
                "Antivirus not detected (make sure protection is active)", fix, fixEn);
        else if (!excluded)
            Set(c, CheckStatus.Info, CheckSeverity.Low, "Windows Defender نشط دون استثناءات لـ Autodesk — قد يبطئ فتح الملفات الكبيرة",
                "Windows Defender active without Autodesk exclusions — may slow down opening large files", fix, fixEn);
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, "Windows Defender نشط مع استثناءات Autodesk ✓", "Windows Defender active with Autodesk exclusions ✓");
    }

    private static void CheckPendingUpdates(SystemCheck c)
    {
        // Either key merely existing signals a restart is due; no values are read. Each key is
        // disposed at the end of the method.
        using var wu = Key(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        using var cbs = Key(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");

        if (wu != null || cbs != null)
            Set(c, CheckStatus.Warning, CheckSeverity.Medium, "توجد تحديثات معلقة تتطلب إعادة التشغيل — قد تؤثر على الاستقرار",
                "Pending updates require a restart — may affect stability",
                "أعد تشغيل الجهاز لإكمال تثبيت التحديثات", "Restart the computer to finish installing the updates");
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, "لا توجد تحديثات معلقة", "No pending updates");
    }

    private static void CheckTemp(SystemCheck c)
    {
        // For example, 2,684,354,560 bytes is 2560 MB, above the 2048 MB (2 GB) limit.
        var mb = FolderSize(Path.GetTempPath()).Bytes / MB;
        var sizeText = F(mb);
        c.Details["TotalTempSize_MB"] = sizeText;

        if (mb > 2048)
        {
            Set(c, CheckStatus.Warning, CheckSeverity.Medium, $"مجلد الملفات المؤقتة كبير ({sizeText} MB) — قد يؤثر على الأداء",
                $"Temp folder large ({sizeText} MB) — may affect performance",
                "احذف الملفات المؤقتة باستخدام أداة تنظيف القرص في Windows", "Delete temporary files with Windows Disk Cleanup");
            // Set after Set, because Set does not touch AutoFixId. This is what the summary's
            // auto-fixable count picks up.
            c.AutoFixId = "CLEAN-TEMP";
        }
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"الملفات المؤقتة ({sizeText} MB) ضمن المعدل الطبيعي", $"Temporary files ({sizeText} MB) within the normal range");
    }

    private static void CheckPageFile(SystemCheck c)
    {
        // FreeVirtualMemory is the commit space still free (RAM plus page file), in KB.
        var os = Wmi("SELECT FreeVirtualMemory FROM Win32_OperatingSystem").FirstOrDefault() ?? throw new PlatformNotSupportedException();
        // KB × 1024 gives bytes, then GB. For example, 3,145,728 KB is 3 GB, below the 4 GB limit,
        // so it warns Medium.
        var avail = Math.Round(Convert.ToDouble(os["FreeVirtualMemory"]) * 1024 / GB, 1);
        var availText = F(avail);
        c.Details["AvailPageFile_GB"] = availText;

        if (avail < 4)
            Set(c, CheckStatus.Warning, CheckSeverity.Medium, $"الذاكرة الافتراضية المتاحة منخفضة ({availText} GB)", $"Low virtual memory available ({availText} GB)",
                "خصائص النظام > خيارات متقدمة > الأداء > الذاكرة الظاهرية > اضبطها على 1.5 ضعف حجم الذاكرة RAM",
                "System Properties > Advanced > Performance > Virtual memory > set to 1.5× RAM");
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"الذاكرة الافتراضية سليمة ({availText} GB متاحة)", $"Virtual memory OK ({availText} GB available)");
    }

    private static void CheckGpu(SystemCheck c, SystemEnvironment env)
    {
        // A null name means the collector could not read WMI, so the check is treated as
        // unsupported and skipped.
        var name = env.GPUName ?? throw new PlatformNotSupportedException();
        c.Details["GPUName"] = name;
        var driver = env.GPUDriverVersion ?? "";
        c.Details["DriverVersion"] = driver;
        // The collector trims the name it returns, so names here are trimmed before comparing. The
        // first controller with that name and a non-null DriverDate supplies the CIM datetime
        // string.
        var date = Wmi("SELECT Name, DriverDate FROM Win32_VideoController")
            .Where(o => o["Name"]?.ToString()?.Trim() == name).Select(o => o["DriverDate"]?.ToString()).FirstOrDefault(d => d != null);
        // ManagementDateTimeConverter turns the WMI datetime string into a DateTime; no date
        // leaves null.
        var driverDate = date != null ? ManagementDateTimeConverter.ToDateTime(date) : (DateTime?)null;

        // With a null date the lifted comparison is false, so a controller without a date is
        // judged on its name alone.
        if (driverDate < DateTime.Now.AddYears(-1))
            Set(c, CheckStatus.Warning, CheckSeverity.Medium, $"تعريف بطاقة الرسوميات أقدم من سنة ({driverDate:yyyy-MM-dd}) — يرجى التحديث",
                $"GPU driver is over 1 year old ({driverDate:yyyy-MM-dd}) — please update",
                "قم بتنزيل أحدث تعريف من موقع الشركة المصنعة", "Download the latest driver from the manufacturer's website");
        else if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase) && !name.Contains("Arc", StringComparison.OrdinalIgnoreCase))
            Set(c, CheckStatus.Info, CheckSeverity.Low, $"بطاقة رسوميات مدمجة ({name}) — تعمل منتجات Autodesk بشكل أفضل مع بطاقة مخصصة (NVIDIA/AMD)",
                $"Integrated GPU ({name}) — Autodesk products work better with a dedicated GPU (NVIDIA/AMD)",
                "استخدم بطاقة رسوميات مخصصة (NVIDIA/AMD) إن أمكن", "Use a dedicated GPU (NVIDIA/AMD) if possible");
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"بطاقة الرسوميات: {name} (v{driver})", $"GPU: {name} (v{driver})");
    }

    private static void CheckUptime(SystemCheck c)
    {
        // TickCount64 counts milliseconds since boot, so this is the uptime.
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var days = up.Days.ToString();
        c.Details["UptimeDays"] = days;
        var text = $"{up.Days}d {up.Hours}h {up.Minutes}m";
        c.Details["UptimeFormatted"] = text;
        const string fix = "أعد تشغيل الجهاز لتحرير الموارد وتطبيق التحديثات", fixEn = "Restart the computer to free resources and apply updates";

        // More than 7 days warns Low (3 points). Over 3 days up to 7 is Info Low with no points.
        // Three days or less passes, and Set then drops the fix text.
        if (up.TotalDays > 7)
            Set(c, CheckStatus.Warning, CheckSeverity.Low, $"النظام يعمل منذ {days} يوم دون إعادة تشغيل — يُنصح بإعادة التشغيل بانتظام",
                $"System running for {days} days without a restart — regular restarts are recommended", fix, fixEn);
        else
            Set(c, up.TotalDays > 3 ? CheckStatus.Info : CheckStatus.Passed, up.TotalDays > 3 ? CheckSeverity.Low : CheckSeverity.None,
                $"مدة تشغيل النظام: {text}", $"System uptime: {text}", fix, fixEn);
    }

    private static void CheckInstall(SystemCheck c, AutodeskProduct product)
    {
        // Thrown up front because the checked folder layout exists only under Program Files on
        // Windows.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Civil 3D installs into the AutoCAD folder, in its C3D subfolder.
        var (prefix, files) = product switch
        {
            AutodeskProduct.Revit => ("Revit ", new[] { "Revit.exe", "RevitAPI.dll", "RevitAPIUI.dll" }),
            AutodeskProduct.Inventor => ("Inventor ", new[] { @"Bin\Inventor.exe", @"Bin\Public Assemblies\Autodesk.Inventor.Interop.dll" }),
            AutodeskProduct.Civil3D => ("AutoCAD ", new[] { "acad.exe", @"C3D\AeccDbMgd.dll" }),
            _ => ("AutoCAD ", new[] { "acad.exe", "AcCoreMgd.dll", "AcDbMgd.dll", "AcMgd.dll" })
        };
        var autodesk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
        // Max picks the greatest folder name, for example "AutoCAD 2025" over "AutoCAD 2024". For
        // Civil 3D only folders with a C3D subfolder qualify. No match, or no Autodesk folder,
        // leaves null.
        var dir = !Directory.Exists(autodesk) ? null : Directory.GetDirectories(autodesk, prefix + "20*")
            .Where(d => product != AutodeskProduct.Civil3D || Directory.Exists(Path.Combine(d, "C3D"))).Max();
        // With no folder found, the search pattern itself is shown as the path.
        var path = dir ?? Path.Combine(autodesk, prefix + "20*");
        c.Details["InstallPath"] = path;
        c.Details["CriticalFilesChecked"] = files.Length.ToString();
        const string fix = "قم بتشغيل الإصلاح من لوحة التحكم > البرامج أو أعد التثبيت", fixEn = "Run a repair from Control Panel > Programs or reinstall";

        if (dir == null)
        {
            Set(c, CheckStatus.Failed, CheckSeverity.High, $"مجلد التثبيت غير موجود: {path}", $"Installation folder not found: {path}", fix, fixEn);
            return;
        }
        // The relative names, some with subfolders, are combined with the chosen folder. Only
        // existence is tested, not version or size.
        var missing = files.Where(f => !File.Exists(Path.Combine(dir, f))).ToList();
        c.Details["MissingFiles"] = missing.Count.ToString();
        if (missing.Count > 0)
            Set(c, CheckStatus.Warning, CheckSeverity.Medium, $"ملفات مفقودة ({missing.Count}): {string.Join(", ", missing)}",
                $"Missing files: {string.Join(", ", missing)}", fix, fixEn);
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"ملفات التثبيت سليمة (تم فحص {files.Length} ملفات)", $"Installation files OK ({files.Length} files checked)");
    }

    private static void CheckProfile(SystemCheck c)
    {
        long bytes = 0;
        var count = 0;
        // Roaming and local Autodesk folders are summed into one size and one file count. A folder
        // that is absent is skipped.
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            // GetFolderPath gives "" for a folder that does not exist.
            var root = Environment.GetFolderPath(folder);
            if (root == "" || !Directory.Exists(Path.Combine(root, "Autodesk"))) continue;
            var (b, n) = FolderSize(Path.Combine(root, "Autodesk"));
            bytes += b;
            count += n;
        }
        var size = F(bytes / MB);
        var files = count.ToString();
        c.Details["Size_MB"] = size;
        c.Details["FileCount"] = files;

        // Above 1024 MB (1 GB) warns Low (3 points); at or below that it passes.
        if (bytes / MB > 1024)
            Set(c, CheckStatus.Warning, CheckSeverity.Low, $"مجلد إعدادات Autodesk كبير ({size} MB، {files} ملف) — قد يبطئ بدء التشغيل",
                $"Autodesk settings folder is large ({size} MB, {files} files) — may slow startup",
                "احذف الملفات القديمة من مجلد الإعدادات أو أعد تعيين الإعدادات", "Delete old files from the settings folder or reset the settings");
        else
            Set(c, CheckStatus.Passed, CheckSeverity.None, $"حجم ملف تعريف المستخدم طبيعي ({size} MB)", $"User profile size normal ({size} MB)");
    }

    /// <summary>
    /// Fills the outcome; the fix is kept only for a check that did not pass, and risk points
    /// count only for Warning and Failed.
    /// </summary>
    private static void Set(SystemCheck c, CheckStatus status, CheckSeverity severity, string message, string messageEn,
        string? fix = null, string? fixEn = null)
    {
        c.Status = status;
        c.Severity = severity;
        c.Message = message;
        c.MessageEn = messageEn;
        // On Passed the fix fields keep whatever they held, and callers pass no fix for Passed
        // anyway.
        if (status != CheckStatus.Passed)
        {
            c.FixSuggestion = fix!;
            c.FixSuggestionEn = fixEn!;
        }
        // Critical is 20, High 12, Medium 6 and Low 3 points. For example, Failed Critical scores
        // 20. Info, Passed, Skipped and Error always score 0, whatever the severity.
        c.RiskPoints = status is CheckStatus.Warning or CheckStatus.Failed
            ? severity switch { CheckSeverity.Critical => 20, CheckSeverity.High => 12, CheckSeverity.Medium => 6, CheckSeverity.Low => 3, _ => 0 }
            : 0;
    }

    /// <summary>
    /// The check throws off Windows before the registry is touched, so registry checks become
    /// Skipped. A missing subkey returns null, which callers treat as their defaults.
    /// </summary>
    private static RegistryKey? Key(RegistryKey root, string path) =>
        OperatingSystem.IsWindows() ? root.OpenSubKey(path) : throw new PlatformNotSupportedException();

    /// <summary>Throws PlatformNotSupportedException off Windows.</summary>
    private static List<ManagementBaseObject> Wmi(string query, string scope = @"root\cimv2")
    {
        // The default scope is root\cimv2; the antivirus check passes the Defender namespace
        // instead.
        using var searcher = new ManagementObjectSearcher(scope, query);
        // The results are copied into a list before the searcher is disposed, so callers read them
        // afterwards.
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    private static (long Bytes, int Files) FolderSize(string path)
    {
        long bytes = 0;
        var files = 0;
        // Skipping reparse points keeps junctions and links from being followed outside the folder
        // or around a loop. Ignoring inaccessible entries lets a denied subfolder be passed over
        // instead of ending the scan.
        var options = new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
        {
            bytes += file.Length;
            files++;
        }
        return (bytes, files);
    }

    /// <summary>
    /// Invariant culture with at most one decimal, so Details and messages always use a dot. For
    /// example, 15.75 becomes "15.8" and 16.0 becomes "16".
    /// </summary>
    private static string F(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
