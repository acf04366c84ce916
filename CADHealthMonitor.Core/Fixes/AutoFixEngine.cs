/*
 * Offers and runs repair actions for an installed CAD product. GetAvailableFixes turns detected
 * issues into a list of fixes, and ExecuteFixAsync or ExecuteMultipleAsync then runs them by
 * string id. The actions delete old temp, log, font-cache or drawing backup files, change or clear
 * current-user registry values, rename a plug-in or settings folder, or restart the print spooler
 * through net commands. In dry-run mode the same ids go to DryRunAnalyzeAsync, which only counts
 * and describes what would change. A one-slot semaphore lets one fix run per engine at a time, and
 * every backup an engine makes lands in a single folder whose timestamped path is fixed when the
 * engine is built.
 */
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Fixes
{
    /// <summary>
    /// آلية الإصلاح التلقائي مع نظام رجوع وحماية
    /// </summary>
    public class AutoFixEngine
    {
        /// <summary>
        /// One folder per engine instance, fixed in the constructor from the local clock to the
        /// second. Every backup made by any fix run through this instance goes here, so two
        /// instances built in the same second share a folder. It is created only when a real fix
        /// runs or BackupFile needs it.
        /// </summary>
        private readonly string _backupDir;
        /// <summary>
        /// Read by each ExecuteFixAsync call, so switching DryRun between calls moves the next call
        /// between the preview path and the real one. A preview skips the admin check and never
        /// creates the backup folder.
        /// </summary>
        private bool _dryRun;
        /// <summary>
        /// Single-slot gate that ExecuteFixAsync tries without waiting. A second concurrent call is
        /// refused with a failed result instead of queuing, and IsFixRunning reads the gate's
        /// count.
        /// </summary>
        private readonly SemaphoreSlim _fixLock = new(1, 1);
        /// <summary>
        /// The backup-file search, previewed and run: recursive, hidden files included, and
        /// protected folders inside (such as the junctions in Documents) passed over rather than
        /// ending the search.
        /// </summary>
        private static readonly EnumerationOptions BackupSearchOptions = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };

        /// <summary>
        /// Only stores the mode and works out the backup path. Nothing is written to disk here.
        /// </summary>
        public AutoFixEngine(bool dryRun = false)
        {
            _dryRun = dryRun;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The suffix is the local time as year, month and day, an underscore, then hour,
            // minute and second on a 24-hour clock. Each session's backups therefore stay apart
            // from those of earlier engines.
            _backupDir = Path.Combine(appData, "CADHealthMonitor", "FixBackups",
                DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        }

        /// <summary>
        /// A change takes effect at the next point where ExecuteFixAsync reads _dryRun. A fix
        /// already past that point keeps the path it chose.
        /// </summary>
        public bool DryRun
        {
            get => _dryRun;
            set => _dryRun = value;
        }

        /// <summary>
        /// True while some ExecuteFixAsync call holds the gate. That window runs from its
        /// successful WaitAsync(0) to the Release in its finally block.
        /// </summary>
        public bool IsFixRunning => _fixLock.CurrentCount == 0;

        /// <summary>التحقق من صلاحيات المسؤول</summary>
        public static bool IsRunningAsAdmin
        {
            // Checks whether the current process token is in the built-in Administrators role.
            // Under UAC, a non-elevated process started by an admin user reports false. Any
            // exception, such as a platform without Windows identities, also gives false, and
            // admin-only fixes then refuse to run.
            get
            {
                try
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Raised synchronously by ReportProgress with a percent and Arabic and English status
        /// text. Handlers run on whichever thread is running the fix code at that moment, which can
        /// be a thread-pool thread when no synchronization context was captured.
        /// </summary>
        public event EventHandler<FixProgressEventArgs>? ProgressChanged;

        /// <summary>الحصول على قائمة بالإصلاحات المتاحة</summary>
        public List<AvailableFix> GetAvailableFixes(List<DetectedIssue> issues, InstalledProduct product)
        {
            // The list is built in a fixed order: three cleanup fixes that are always offered,
            // then up to five fixes chosen by issue category, then a profile reset when any issue
            // is critical. Each conditional fix is added at most once, however many issues match
            // it.
            var fixes = new List<AvailableFix>();

            // إصلاحات عامة دائماً متاحة
            fixes.Add(new AvailableFix
            {
                Id = "CLEAN-TEMP",
                Name = "تنظيف الملفات المؤقتة",
                NameEn = "Clean Temporary Files",
                Description = "حذف ملفات Temp الخاصة بـ Autodesk التي قد تسبب مشاكل",
                DescriptionEn = "Delete Autodesk temp files that may cause issues",
                Risk = FixRisk.Safe,
                Category = FixCategory.Cleanup,
                EstimatedTimeSeconds = 5,
                AlwaysAvailable = true
            });

            // Offered whatever the issues are. The 30-day cutoff is applied later, in
            // CleanOldLogsAsync and in its preview.
            fixes.Add(new AvailableFix
            {
                Id = "CLEAN-LOG-CACHE",
                Name = "تنظيف ملفات اللوج القديمة",
                NameEn = "Clean Old Log Files",
                Description = "حذف ملفات اللوج الأقدم من 30 يوم لتحرير المساحة",
                DescriptionEn = "Delete log files older than 30 days to free space",
                Risk = FixRisk.Safe,
                Category = FixCategory.Cleanup,
                EstimatedTimeSeconds = 3,
                AlwaysAvailable = true
            });

            // Also unconditional. The cleanup it maps to deletes only top-level *.cache and *.dat
            // files, with no age limit.
            fixes.Add(new AvailableFix
            {
                Id = "CLEAN-FONT-CACHE",
                Name = "تنظيف ذاكرة الخطوط",
                NameEn = "Clean Font Cache",
                Description = "حذف ذاكرة الخطوط المؤقتة (قد يحل مشاكل العرض)",
                DescriptionEn = "Delete font cache (may fix display issues)",
                Risk = FixRisk.Safe,
                Category = FixCategory.Cleanup,
                EstimatedTimeSeconds = 3,
                AlwaysAvailable = true
            });

            // إصلاحات ذكية بناءً على المشاكل المكتشفة
            var categories = issues.Where(i => i.Problem?.Category != null)
                .Select(i => i.Problem.Category).Distinct().ToList();
            // The severity of every issue is kept, including issues with no Problem. A critical
            // issue without a category therefore still unlocks the profile reset further down.
            var severities = issues.Select(i => i.Severity).ToList();

            // The categories come only from issues whose Problem and Category are both non-null,
            // with duplicates removed. These tests are ordinal, case-sensitive substring checks. A
            // category such as "FileSave" matches the file cleanup through both "File" and "Save",
            // while "Profile" does not match "File", because its "file" is lower case.
            if (categories.Any(c => c.Contains("GPU") || c.Contains("Display") || c.Contains("Render") || c.Contains("Graphics")))
            {
                fixes.Add(new AvailableFix
                {
                    Id = "RESET-GRAPHICS",
                    Name = "إعادة تعيين إعدادات الرسوميات",
                    NameEn = "Reset Graphics Settings",
                    Description = "إعادة تعيين Hardware Acceleration وإعدادات العرض للقيم الافتراضية",
                    DescriptionEn = "Reset Hardware Acceleration and display settings to defaults",
                    Risk = FixRisk.Low,
                    Category = FixCategory.Reset,
                    EstimatedTimeSeconds = 5,
                    RelatedCategories = new[] { "GPU", "Display", "Render", "Graphics" }
                });
            }

            // Matched on startup-speed categories. The cleanup it maps to reads only one product
            // registry root. For product kinds outside that root it clears nothing and still
            // reports success with a count of zero.
            if (categories.Any(c => c.Contains("Startup") || c.Contains("SlowStart") || c.Contains("SlowOpen")))
            {
                fixes.Add(new AvailableFix
                {
                    Id = "CLEAN-RECENT",
                    Name = "تنظيف قائمة الملفات الأخيرة",
                    NameEn = "Clean Recent Files List",
                    Description = "مسح قائمة الملفات الأخيرة التي قد تبطئ البدء",
                    DescriptionEn = "Clear recent files list that may slow startup",
                    Risk = FixRisk.Safe,
                    Category = FixCategory.Cleanup,
                    EstimatedTimeSeconds = 2,
                    RelatedCategories = new[] { "Startup", "SlowStart" }
                });
            }

            // Rated Medium risk, so a failed run of this fix inside ExecuteMultipleAsync ends the
            // chain.
            if (categories.Any(c => c.Contains("Add-in") || c.Contains("ObjectARX") || c.Contains("LISP")))
            {
                fixes.Add(new AvailableFix
                {
                    Id = "BACKUP-DISABLE-ADDINS",
                    Name = "تعطيل الإضافات مؤقتاً",
                    NameEn = "Temporarily Disable Add-ins",
                    Description = "إنشاء نسخة احتياطية من إعدادات الإضافات وتعطيلها للاختبار",
                    DescriptionEn = "Backup add-in settings and disable them for testing",
                    Risk = FixRisk.Medium,
                    Category = FixCategory.Reset,
                    EstimatedTimeSeconds = 5,
                    RelatedCategories = new[] { "Add-in", "ObjectARX", "LISP" }
                });
            }

            // Chosen for categories that mention corruption, files or saving. The cleanup that
            // runs walks whole folder trees, using BackupSearchOptions for each pattern.
            if (categories.Any(c => c.Contains("Corruption") || c.Contains("File") || c.Contains("Save")))
            {
                fixes.Add(new AvailableFix
                {
                    Id = "CLEAN-BACKUP-FILES",
                    Name = "تنظيف ملفات النسخ الاحتياطية",
                    NameEn = "Clean Backup Files (.bak, .sv$)",
                    Description = "حذف ملفات .bak و .sv$ القديمة التي تستهلك مساحة",
                    DescriptionEn = "Delete old .bak and .sv$ files consuming disk space",
                    Risk = FixRisk.Low,
                    Category = FixCategory.Cleanup,
                    EstimatedTimeSeconds = 10,
                    RelatedCategories = new[] { "Corruption", "File", "Save" }
                });
            }

            // The only fix flagged RequiresAdmin. ExecuteFixAsync enforces that flag before taking
            // the lock, except in preview mode.
            if (categories.Any(c => c.Contains("Print") || c.Contains("PDF")))
            {
                fixes.Add(new AvailableFix
                {
                    Id = "RESTART-SPOOLER",
                    Name = "إعادة تشغيل خدمة الطباعة",
                    NameEn = "Restart Print Spooler Service",
                    Description = "إعادة تشغيل Windows Print Spooler (يحتاج صلاحيات مدير)",
                    DescriptionEn = "Restart Windows Print Spooler (requires admin)",
                    Risk = FixRisk.Low,
                    Category = FixCategory.ServiceRestart,
                    EstimatedTimeSeconds = 10,
                    RequiresAdmin = true,
                    RelatedCategories = new[] { "Print", "PDF" }
                });
            }

            // إصلاح شامل عند وجود مشاكل حرجة
            if (severities.Any(s => s == Severity.Critical))
            {
                // Keyed on severity, not category, so one Critical issue of any kind is enough.
                // Also Medium risk, so its failure stops a multi-fix chain.
                fixes.Add(new AvailableFix
                {
                    Id = "RESET-USER-PROFILE",
                    Name = "إعادة تعيين إعدادات المستخدم",
                    NameEn = "Reset User Profile Settings",
                    Description = "إعادة تسمية مجلد إعدادات المستخدم (يتم إنشاؤه تلقائياً عند التشغيل)",
                    DescriptionEn = "Rename user profile folder (auto-recreated on next launch)",
                    Risk = FixRisk.Medium,
                    Category = FixCategory.Reset,
                    EstimatedTimeSeconds = 5,
                    RelatedCategories = new[] { "Crash", "Startup", "Performance" }
                });
            }

            // Callers pass entries from this list to the execute methods. Of each entry, only Id,
            // Name, NameEn, Risk and RequiresAdmin are read there.
            return fixes;
        }

        /// <summary>تنفيذ إصلاح محدد بشكل احترافي مع نظام رجوع</summary>
        public async Task<FixResult> ExecuteFixAsync(AvailableFix fix, InstalledProduct product)
        {
            // التحقق من الصلاحيات
            if (fix.RequiresAdmin && !_dryRun && !IsRunningAsAdmin)
            {
                // The admin check runs before the lock, so a refused admin-only fix never touches
                // the gate. Previews skip the check because they change nothing.
                Logger.Warning($"Fix {fix.Id} requires admin privileges");
                return new FixResult
                {
                    FixId = fix.Id, FixName = fix.Name,
                    Success = false,
                    Message = "هذا الإصلاح يتطلب تشغيل البرنامج كمسؤول (Run as Administrator)",
                    MessageEn = "This fix requires running the application as Administrator",
                    ExecutedAt = DateTime.Now
                };
            }

            // قفل لمنع تشغيل إصلاحات متعددة
            if (!await _fixLock.WaitAsync(0))
            {
                // WaitAsync(0) returns at once. False means another fix holds the gate, and this
                // call gets a failed result instead of waiting. This return sits before the try,
                // so the finally below never releases a lock this call did not take.
                Logger.Warning("Fix already running, request ignored");
                return new FixResult
                {
                    FixId = fix.Id, FixName = fix.Name,
                    Success = false,
                    Message = "يوجد إصلاح جارٍ بالفعل، انتظر حتى ينتهي",
                    MessageEn = "A fix is already running, please wait",
                    ExecutedAt = DateTime.Now
                };
            }

            // From here on the gate is held. The finally releases it on every path, including the
            // preview return and the catch.
            try
            {
                var mode = _dryRun ? "DRY-RUN" : "EXECUTE";
                Logger.Info($"[{mode}] Fix: {fix.Id} for {product.DisplayName}");
                // Progress 0 is sent first and 100 last on both the preview path and the real
                // path. The exception path sends no closing report.
                ReportProgress(0, $"بدء الإصلاح: {fix.Name}", $"Starting fix: {fix.NameEn}");

                // إذا كان Dry-Run، نحاكي بدون تنفيذ فعلي
                if (_dryRun)
                {
                    // Each preview case sets its own Success flag. The caller stamps the same
                    // fields the real path sets below, except BackupPath, which stays unset
                    // because no backup folder exists for previews.
                    var dryResult = await DryRunAnalyzeAsync(fix, product);
                    dryResult.FixId = fix.Id;
                    dryResult.FixName = fix.Name;
                    dryResult.ExecutedAt = DateTime.Now;
                    dryResult.IsDryRun = true;
                    ReportProgress(100, "معاينة مكتملة (بدون تنفيذ)", "Preview complete (no changes made)");
                    Logger.Info($"[DRY-RUN] {fix.Id}: {dryResult.Message}");
                    return dryResult;
                }

                // إنشاء مجلد النسخ الاحتياطي
                if (!Directory.Exists(_backupDir))
                    Directory.CreateDirectory(_backupDir);

                // The backup folder is created before dispatch because BackupRegistryKey writes
                // into it without creating it. If creating it throws, the catch below fails the
                // whole fix.
                FixResult result;

                // Dispatch is by string id, and these ids must match the ones built in
                // GetAvailableFixes. An unknown id gives a failed result with no English message
                // set and still reports progress 100.
                switch (fix.Id)
                {
                    case "CLEAN-TEMP":
                        result = await CleanTempFilesAsync(product);
                        break;
                    case "CLEAN-LOG-CACHE":
                        result = await CleanOldLogsAsync(product);
                        break;
                    case "CLEAN-FONT-CACHE":
                        result = await CleanFontCacheAsync();
                        break;
                    case "RESET-GRAPHICS":
                        result = await ResetGraphicsSettingsAsync(product);
                        break;
                    case "CLEAN-RECENT":
                        result = await CleanRecentFilesAsync(product);
                        break;
                    case "BACKUP-DISABLE-ADDINS":
                        result = await DisableAddinsAsync(product);
                        break;
                    case "CLEAN-BACKUP-FILES":
                        result = await CleanBackupFilesAsync(product);
                        break;
                    case "RESTART-SPOOLER":
                        result = await RestartPrintSpoolerAsync();
                        break;
                    case "RESET-USER-PROFILE":
                        result = await ResetUserProfileAsync(product);
                        break;
                    default:
                        result = new FixResult { Success = false, Message = "إصلاح غير معروف" };
                        break;
                }

                // These fields are stamped here so the fix methods need not know their own id or
                // name. BackupPath points at the session folder even when the fix wrote nothing
                // there.
                result.FixId = fix.Id;
                result.FixName = fix.Name;
                result.ExecutedAt = DateTime.Now;
                result.BackupPath = _backupDir;

                ReportProgress(100, result.Success ? "تم الإصلاح بنجاح" : "فشل الإصلاح",
                    result.Success ? "Fix completed" : "Fix failed");

                Logger.Info($"Fix {fix.Id}: {(result.Success ? "SUCCESS" : "FAILED")} - {result.Message}");
                return result;
            }
            catch (Exception ex)
            {
                // Reached for exceptions the fix methods do not catch themselves, such as failing
                // to create the backup folder. Most fix bodies trap their own errors and return
                // Success false instead.
                Logger.Error($"Fix {fix.Id} failed", ex);
                return new FixResult
                {
                    FixId = fix.Id, FixName = fix.Name,
                    Success = false, Message = $"خطأ: {ex.Message}",
                    MessageEn = $"Error: {ex.Message}",
                    ExecutedAt = DateTime.Now
                };
            }
            finally
            {
                // Without this release, every later call on this engine would be refused as
                // already running.
                _fixLock.Release();
            }
        }

        /// <summary>
        /// تحليل وهمي بدون تنفيذ فعلي (Dry-Run / Preview)
        /// </summary>
        private async Task<FixResult> DryRunAnalyzeAsync(AvailableFix fix, InstalledProduct product)
        {
            // Runs the whole preview on a thread-pool thread because several cases walk folder
            // trees. Each case applies selection rules like those of its fix method, counting
            // files and bytes without touching them. The result comes back without id, name or
            // time; ExecuteFixAsync stamps those.
            return await Task.Run(() =>
            {
                var details = new Dictionary<string, string>();

                switch (fix.Id)
                {
                    case "CLEAN-TEMP":
                        var tempDirs = new List<string>
                        {
                            Path.Combine(Path.GetTempPath(), "Autodesk"),
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Web Services"),
                        };
                        // The install folder's Temp subfolder is considered only when InstallPath
                        // is set, as in CleanTempFilesAsync.
                        if (!string.IsNullOrEmpty(product.InstallPath))
                            tempDirs.Add(Path.Combine(product.InstallPath, "Temp"));
                        int totalFiles = 0;
                        long totalSize = 0;
                        foreach (var dir in tempDirs)
                        {
                            if (!Directory.Exists(dir)) continue;
                            try
                            {
                                // GetFiles with AllDirectories lists the whole tree before
                                // returning. If any part of the tree cannot be read, the call
                                // throws, the outer catch moves on, and that root adds nothing to
                                // the totals.
                                foreach (var file in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                                {
                                    try
                                    {
                                        var fi = new FileInfo(file);
                                        // A file counts only if it was last written more than
                                        // seven days before now. Example: run on day 10, the
                                        // cutoff is day 3, so a file written on day 2 counts and
                                        // one written on day 4 does not.
                                        if (fi.LastWriteTime < DateTime.Now.AddDays(-7))
                                        {
                                            totalFiles++;
                                            totalSize += fi.Length;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        // Details carries the raw count and the formatted size. No other preview
                        // case sets it.
                        details["FilesToDelete"] = totalFiles.ToString();
                        details["SpaceToFree"] = FormatBytes(totalSize);
                        return new FixResult
                        {
                            Success = true,
                            Message = $"[معاينة] سيتم حذف {totalFiles} ملف مؤقت ({FormatBytes(totalSize)})",
                            MessageEn = $"[Preview] Would delete {totalFiles} temp files ({FormatBytes(totalSize)})",
                            Details = details
                        };

                    case "CLEAN-LOG-CACHE":
                        int logCount = 0;
                        long logSize = 0;
                        // The folders CleanOldLogsAsync cleans: the product's log folder and the
                        // local Autodesk folder, each file counted once.
                        var logPaths = new[] { product.LogPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk") }
                            .Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder)).ToList();
                        // If neither folder exists, the counts stay zero and the preview still
                        // reports success.
                        if (logPaths.Count > 0)
                        {
                            try
                            {
                                // The 30-day cutoff is computed once for the whole scan, as in
                                // CleanOldLogsAsync, so every file is compared against the same
                                // instant.
                                var cutoff = DateTime.Now.AddDays(-30);
                                var allLogs = logPaths.SelectMany(logPath => Directory.GetFiles(logPath, "*.log", SearchOption.AllDirectories)
                                    .Concat(Directory.GetFiles(logPath, "*.err", SearchOption.AllDirectories))).Distinct();
                                foreach (var file in allLogs)
                                {
                                    try
                                    {
                                        var fi = new FileInfo(file);
                                        // Example: a log last written 31 days ago is counted and
                                        // one written 29 days ago is not. The .err files follow
                                        // the same rule.
                                        if (fi.LastWriteTime < cutoff)
                                        {
                                            logCount++;
                                            logSize += fi.Length;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        return new FixResult
                        {
                            Success = true,
                            Message = $"[معاينة] سيتم حذف {logCount} ملف لوج ({FormatBytes(logSize)})",
                            MessageEn = $"[Preview] Would delete {logCount} log files ({FormatBytes(logSize)})"
                        };

                    case "CLEAN-FONT-CACHE":
                        int fontCount = 0;
                        var fontCachePath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Autodesk", "fontcache");
                        if (Directory.Exists(fontCachePath))
                        {
                            try
                            {
                                // Only the top level of the folder is read. Each pattern is listed
                                // separately and the two lengths are added, so the figure is the
                                // sum of both listings.
                                fontCount += Directory.GetFiles(fontCachePath, "*.cache").Length;
                                fontCount += Directory.GetFiles(fontCachePath, "*.dat").Length;
                            }
                            catch { }
                        }
                        return new FixResult
                        {
                            Success = true,
                            Message = $"[معاينة] سيتم حذف {fontCount} ملف خطوط مؤقت",
                            MessageEn = $"[Preview] Would delete {fontCount} font cache files"
                        };

                    // Returns a fixed message with no registry read. How many values would change
                    // is known only once the real fix walks the profiles.
                    case "RESET-GRAPHICS":
                        return new FixResult
                        {
                            Success = true,
                            Message = "[معاينة] سيتم تعطيل Hardware Acceleration في الـ Registry (مع نسخة احتياطية)",
                            MessageEn = "[Preview] Would disable Hardware Acceleration in Registry (with backup)",
                            RequiresRestart = true
                        };

                    // Also a fixed message. The real fix deletes every value under each version's
                    // recent-files key.
                    case "CLEAN-RECENT":
                        return new FixResult
                        {
                            Success = true,
                            Message = "[معاينة] سيتم مسح قائمة الملفات الأخيرة من الـ Registry",
                            MessageEn = "[Preview] Would clear Recent Files list from Registry"
                        };

                    case "BACKUP-DISABLE-ADDINS":
                        var addinsPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Autodesk", "ApplicationPlugins");
                        bool hasAddins = Directory.Exists(addinsPath);
                        int addinCount = 0;
                        if (hasAddins)
                        {
                            // Direct subfolders of the roaming plug-in folder are counted as
                            // add-ins. If listing fails, the count stays zero and the preview
                            // still reports success.
                            try { addinCount = Directory.GetDirectories(addinsPath).Length; } catch { }
                        }
                        return new FixResult
                        {
                            Success = true,
                            Message = $"[معاينة] سيتم تعطيل {addinCount} إضافة مؤقتاً (مع نسخة احتياطية)",
                            MessageEn = $"[Preview] Would temporarily disable {addinCount} add-ins (with backup)",
                            RequiresRestart = true,
                            CanUndo = true
                        };

                    case "CLEAN-BACKUP-FILES":
                        int bakCount = 0;
                        long bakSize = 0;
                        var docPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                        var patterns = new[] { "*.bak", "*.sv$", "*.ac$" };
                        foreach (var pattern in patterns)
                        {
                            try
                            {
                                // Each pattern gets its own search over Documents with
                                // BackupSearchOptions. A search that throws loses only that
                                // pattern's count, and the totals from earlier patterns remain.
                                foreach (var file in Directory.GetFiles(docPath, pattern, BackupSearchOptions))
                                {
                                    try
                                    {
                                        var fi = new FileInfo(file);
                                        // The seven-day rule here is the one the real cleanup
                                        // applies to each file it finds.
                                        if (fi.LastWriteTime < DateTime.Now.AddDays(-7))
                                        {
                                            bakCount++;
                                            bakSize += fi.Length;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        return new FixResult
                        {
                            Success = true,
                            Message = $"[معاينة] سيتم حذف {bakCount} ملف احتياطي ({FormatBytes(bakSize)})",
                            MessageEn = $"[Preview] Would delete {bakCount} backup files ({FormatBytes(bakSize)})"
                        };

                    case "RESTART-SPOOLER":
                        return new FixResult
                        {
                            Success = true,
                            Message = "[معاينة] سيتم إعادة تشغيل خدمة Print Spooler (يحتاج صلاحيات مدير)",
                            MessageEn = "[Preview] Would restart Print Spooler service (requires admin)",
                            RequiresRestart = false
                        };

                    case "RESET-USER-PROFILE":
                        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        string? profileDir = null;
                        // The settings folder is picked from the product kind and version string
                        // under roaming app data. Any other kind leaves profileDir null, and the
                        // preview reports not found. This switch must match the one in
                        // ResetUserProfileAsync, or the preview will describe a different folder
                        // from the one that gets renamed.
                        switch (product.Product)
                        {
                            case AutodeskProduct.AutoCAD:
                            case AutodeskProduct.Civil3D:
                                profileDir = Path.Combine(appDataPath, "Autodesk", $"AutoCAD {product.Version}");
                                break;
                            case AutodeskProduct.Revit:
                                profileDir = Path.Combine(appDataPath, "Autodesk", "Revit", $"Autodesk Revit {product.Version}");
                                break;
                            case AutodeskProduct.Inventor:
                                profileDir = Path.Combine(appDataPath, "Autodesk", $"Inventor {product.Version}");
                                break;
                        }
                        // The null test is repeated in the condition below so the compiler knows
                        // profileDir is non-null inside the block.
                        bool hasProfile = profileDir != null && Directory.Exists(profileDir);
                        long profileSize = 0;
                        if (hasProfile && profileDir != null)
                        {
                            try
                            {
                                // The size sums every file in the tree. A file that vanishes or
                                // cannot be read is skipped, and a failure to list the tree leaves
                                // the size at zero.
                                var files = Directory.GetFiles(profileDir, "*", SearchOption.AllDirectories);
                                foreach (var f in files)
                                {
                                    try { profileSize += new FileInfo(f).Length; } catch { }
                                }
                            }
                            catch { }
                        }
                        // hasProfile also serves as Success here, so a missing settings folder
                        // shows as a failed preview instead of an empty one.
                        return new FixResult
                        {
                            Success = hasProfile,
                            Message = hasProfile
                                ? $"[معاينة] سيتم إعادة تسمية مجلد الإعدادات ({FormatBytes(profileSize)}) مع نسخة احتياطية"
                                : "[معاينة] مجلد الإعدادات غير موجود",
                            MessageEn = hasProfile
                                ? $"[Preview] Would rename settings folder ({FormatBytes(profileSize)}) with backup"
                                : "[Preview] Settings folder not found",
                            RequiresRestart = true,
                            CanUndo = true
                        };

                    // Reached for ids with no preview case. The caller still stamps the id, name
                    // and time onto this result.
                    default:
                        return new FixResult
                        {
                            Success = false, Message = "[معاينة] إصلاح غير معروف",
                            MessageEn = "[Preview] Unknown fix"
                        };
                }
            });
        }

        /// <summary>إصلاح مجموعة من الإصلاحات</summary>
        public async Task<List<FixResult>> ExecuteMultipleAsync(List<AvailableFix> fixes, InstalledProduct product)
        {
            // Runs the fixes one after another through ExecuteFixAsync, so each takes the
            // single-run gate in turn. A fix refused by the gate or by the admin check comes back
            // as an ordinary failed result.
            var results = new List<FixResult>();
            // With an empty list the loop body never runs, so the division by total below is never
            // reached and an empty list is returned.
            int total = fixes.Count;
            int current = 0;

            foreach (var fix in fixes)
            {
                // Overall percent before each fix: with four fixes it reads 0, 25, 50 and 75.
                // ExecuteFixAsync then sends its own 0 and 100 through the same event, so
                // listeners see overall and per-fix values interleaved.
                ReportProgress(current * 100 / total, $"إصلاح {current + 1}/{total}: {fix.Name}",
                    $"Fix {current + 1}/{total}: {fix.NameEn}");

                var result = await ExecuteFixAsync(fix, product);
                results.Add(result);

                // إذا فشل إصلاح مهم، نوقف السلسلة
                if (!result.Success && fix.Risk >= FixRisk.Medium)
                {
                    // The comparison uses FixRisk's underlying values, so failures at Medium or
                    // higher stop the loop. The failed result is already in the list, and
                    // lower-risk failures let the chain continue.
                    Logger.Warning($"Stopping fix chain after failed medium-risk fix: {fix.Id}");
                    break;
                }

                // Counts the fixes that finished without stopping the chain. It doubles as the
                // zero-based position of the next fix in the progress text.
                current++;
            }

            return results;
        }

        // ===== الإصلاحات الفعلية =====

        private async Task<FixResult> CleanTempFilesAsync(InstalledProduct product)
        {
            // Deletes files older than seven days from a temp subfolder, a web-services cache
            // under local app data and, when set, the install folder's Temp subfolder. Newer files
            // are left alone. A file that cannot be read or deleted is skipped silently, and no
            // backup is kept.
            return await Task.Run(() =>
            {
                int deleted = 0;
                long freed = 0;

                var tempDirs = new List<string>
                {
                    Path.Combine(Path.GetTempPath(), "Autodesk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Web Services"),
                };

                if (!string.IsNullOrEmpty(product.InstallPath))
                    tempDirs.Add(Path.Combine(product.InstallPath, "Temp"));

                foreach (var dir in tempDirs)
                {
                    if (!Directory.Exists(dir)) continue;

                    try
                    {
                        // The whole tree is listed before any deletion, so deleting files does not
                        // disturb the walk. A tree that cannot be listed fully is skipped as a
                        // whole.
                        var files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            try
                            {
                                var fi = new FileInfo(file);
                                // حذف الملفات الأقدم من 7 أيام فقط
                                if (fi.LastWriteTime < DateTime.Now.AddDays(-7))
                                {
                                    freed += fi.Length;
                                    fi.Delete();
                                    deleted++;
                                }
                            }
                            catch { /* ملف مستخدم */ }
                        }
                    }
                    catch { }
                }

                // Success is reported even when nothing was deleted or every folder was missing.
                // Details repeats the count and the formatted size, separate from the message.
                return new FixResult
                {
                    Success = true,
                    Message = $"تم حذف {deleted} ملف مؤقت ({FormatBytes(freed)})",
                    MessageEn = $"Deleted {deleted} temp files ({FormatBytes(freed)})",
                    Details = new Dictionary<string, string> { ["DeletedFiles"] = deleted.ToString(), ["FreedSpace"] = FormatBytes(freed) }
                };
            });
        }

        private async Task<FixResult> CleanOldLogsAsync(InstalledProduct product)
        {
            // Deletes .log and .err files older than 30 days from the product's log folder and a
            // shared local app-data folder, each searched recursively. Files over the size
            // threshold are copied to the session backup folder before deletion.
            return await Task.Run(() =>
            {
                int deleted = 0;
                long freed = 0;
                var cutoff = DateTime.Now.AddDays(-30);

                var logPaths = new List<string>();
                // An unset or missing LogPath is left out, and the shared folder is still cleaned.
                if (!string.IsNullOrEmpty(product.LogPath) && Directory.Exists(product.LogPath))
                    logPaths.Add(product.LogPath);

                // مسارات لوج عامة
                var commonLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk");
                if (Directory.Exists(commonLogPath))
                    logPaths.Add(commonLogPath);

                foreach (var logPath in logPaths)
                {
                    try
                    {
                        // Both listings are built in full before the loop. If either GetFiles call
                        // throws, that whole root is skipped and the other root is still
                        // processed.
                        var logFiles = Directory.GetFiles(logPath, "*.log", SearchOption.AllDirectories)
                            .Concat(Directory.GetFiles(logPath, "*.err", SearchOption.AllDirectories));

                        foreach (var file in logFiles)
                        {
                            try
                            {
                                var fi = new FileInfo(file);
                                if (fi.LastWriteTime < cutoff)
                                {
                                    // نسخ احتياطي قبل الحذف
                                    if (fi.Length > 100 * 1024) // فقط إذا أكبر من 100KB
                                        BackupFile(file);

                                    // The backup threshold is 100 * 1024 = 102,400 bytes. A 150 KB
                                    // log is copied before deletion and a 60 KB one is deleted
                                    // without a copy. BackupFile swallows its own errors, so a
                                    // failed copy does not stop the delete.
                                    freed += fi.Length;
                                    fi.Delete();
                                    deleted++;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Unlike the temp cleanup, this sets no Details; the counts appear only in the
                // messages.
                return new FixResult
                {
                    Success = true,
                    Message = $"تم حذف {deleted} ملف لوج ({FormatBytes(freed)})",
                    MessageEn = $"Deleted {deleted} log files ({FormatBytes(freed)})"
                };
            });
        }

        private async Task<FixResult> CleanFontCacheAsync()
        {
            // Deletes *.cache and *.dat files from the top level of two local app-data folders,
            // with no age filter and no backup. Subfolders are not searched. Each file has its own
            // try, so a locked file is skipped and the rest are still deleted.
            return await Task.Run(() =>
            {
                int deleted = 0;

                var fontCachePaths = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Autodesk", "fontcache"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Microsoft", "Windows", "Fonts")
                };

                foreach (var path in fontCachePaths)
                {
                    if (Directory.Exists(path))
                    {
                        try
                        {
                            var files = Directory.GetFiles(path, "*.cache");
                            foreach (var f in files)
                            {
                                try { File.Delete(f); deleted++; }
                                catch { }
                            }

                            var dats = Directory.GetFiles(path, "*.dat");
                            foreach (var f in dats)
                            {
                                try { File.Delete(f); deleted++; }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }

                // The count covers both folders and both patterns together. Success is reported
                // even when neither folder exists.
                return new FixResult
                {
                    Success = true,
                    Message = $"تم تنظيف {deleted} ملف خطوط مؤقت",
                    MessageEn = $"Cleaned {deleted} font cache files"
                };
            });
        }

        private async Task<FixResult> ResetGraphicsSettingsAsync(InstalledProduct product)
        {
            // Walks the current user's registry under the product's root key. For each version
            // subkey and each profile under Profiles, the General key is backed up, then an
            // existing HardwareAcceleration value is set to 0. A missing value is never created.
            return await Task.Run(() =>
            {
                try
                {
                    // Two product kinds share one root. Any kind not listed gives null and a
                    // failed result before any registry access.
                    var regPath = product.Product switch
                    {
                        AutodeskProduct.AutoCAD => @"SOFTWARE\Autodesk\AutoCAD",
                        AutodeskProduct.Civil3D => @"SOFTWARE\Autodesk\AutoCAD",
                        AutodeskProduct.Revit => @"SOFTWARE\Autodesk\Revit",
                        AutodeskProduct.Inventor => @"SOFTWARE\Autodesk\Inventor",
                        _ => null
                    };

                    if (regPath == null)
                        return new FixResult { Success = false, Message = "منتج غير مدعوم" };

                    int fixedCount = 0;

                    // The root is opened read-only just to list version subkeys. Deeper keys are
                    // reopened by full path with write access.
                    using var rootKey = Registry.CurrentUser.OpenSubKey(regPath, false);
                    if (rootKey != null)
                    {
                        foreach (var verKey in rootKey.GetSubKeyNames())
                        {
                            // Each version has its own try, so a version whose keys cannot be
                            // opened for writing is skipped and the other versions still run.
                            try
                            {
                                var profilesPath = $@"{regPath}\{verKey}\Profiles";
                                using var profilesKey = Registry.CurrentUser.OpenSubKey(profilesPath, true);
                                if (profilesKey == null) continue;

                                foreach (var profileName in profilesKey.GetSubKeyNames())
                                {
                                    var generalPath = $@"{profilesPath}\{profileName}\General";
                                    using var genKey = Registry.CurrentUser.OpenSubKey(generalPath, true);
                                    if (genKey == null) continue;

                                    // نسخ احتياطي
                                    BackupRegistryKey(generalPath);

                                    // تعطيل Hardware Acceleration
                                    if (genKey.GetValue("HardwareAcceleration") != null)
                                    {
                                        // SetValue with an int writes a DWORD of 0. fixedCount
                                        // counts only General keys that already had the value, so
                                        // the reported number can be zero even though every
                                        // General key found was backed up.
                                        genKey.SetValue("HardwareAcceleration", 0);
                                        fixedCount++;
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    // Success is reported whatever the count, and RequiresRestart asks the caller
                    // to restart the product so it reads the changed value.
                    return new FixResult
                    {
                        Success = true,
                        Message = $"تم إعادة تعيين {fixedCount} إعداد رسوميات (أعد تشغيل البرنامج)",
                        MessageEn = $"Reset {fixedCount} graphics settings (restart the application)",
                        RequiresRestart = true
                    };
                }
                catch (Exception ex)
                {
                    return new FixResult { Success = false, Message = $"فشل: {ex.Message}", MessageEn = $"Failed: {ex.Message}" };
                }
            });
        }

        private async Task<FixResult> CleanRecentFilesAsync(InstalledProduct product)
        {
            // Builds one recent-files key path per version subkey, only for the two product kinds
            // that share the first registry root. Any other kind gets an empty list and a
            // successful result with zero entries. Each key is backed up before every value in it
            // is deleted.
            return await Task.Run(() =>
            {
                try
                {
                    // مسح قائمة الملفات الأخيرة من الـ Registry
                    var regPaths = new List<string>();

                    if (product.Product == AutodeskProduct.AutoCAD || product.Product == AutodeskProduct.Civil3D)
                    {
                        var basePath = @"SOFTWARE\Autodesk\AutoCAD";
                        using var baseKey = Registry.CurrentUser.OpenSubKey(basePath, false);
                        if (baseKey != null)
                        {
                            foreach (var verKey in baseKey.GetSubKeyNames())
                            {
                                // The path is added whether or not that version has the subkey. A
                                // missing subkey opens as null below and is skipped.
                                regPaths.Add($@"{basePath}\{verKey}\Recent File List");
                            }
                        }
                    }

                    int cleaned = 0;
                    foreach (var regPath in regPaths)
                    {
                        try
                        {
                            // The backup runs before the key is opened for writing, so the saved
                            // text holds the values about to be removed. BackupRegistryKey returns
                            // quietly when the key is absent.
                            BackupRegistryKey(regPath);
                            using var key = Registry.CurrentUser.OpenSubKey(regPath, true);
                            if (key != null)
                            {
                                // GetValueNames returns an array, so deleting values while looping
                                // over it is fine. cleaned counts deleted values across all
                                // versions.
                                foreach (var valueName in key.GetValueNames())
                                {
                                    key.DeleteValue(valueName);
                                    cleaned++;
                                }
                            }
                        }
                        catch { }
                    }

                    return new FixResult
                    {
                        Success = true,
                        Message = $"تم مسح {cleaned} ملف من القائمة الأخيرة",
                        MessageEn = $"Cleared {cleaned} entries from recent files list"
                    };
                }
                catch (Exception ex)
                {
                    return new FixResult { Success = false, Message = ex.Message };
                }
            });
        }

        private async Task<FixResult> DisableAddinsAsync(InstalledProduct product)
        {
            // Renames the roaming plug-in folder by appending ".disabled_by_AHM", after copying
            // its top-level files into the session backup. Only the two shared-root product kinds
            // are handled. For other kinds nothing is renamed, and success is reported with a
            // count of zero.
            return await Task.Run(() =>
            {
                try
                {
                    var addinsPaths = new List<string>();

                    if (product.Product == AutodeskProduct.AutoCAD || product.Product == AutodeskProduct.Civil3D)
                    {
                        var appPlugins = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Autodesk", "ApplicationPlugins");
                        if (Directory.Exists(appPlugins))
                            addinsPaths.Add(appPlugins);
                    }

                    int disabled = 0;
                    foreach (var path in addinsPaths)
                    {
                        var disabledPath = path + ".disabled_by_AHM";
                        // Skipped when the renamed folder already exists, so a second run changes
                        // nothing and reports 0. A Move that throws, for example while the folder
                        // is in use, goes to the catch and the result fails.
                        if (Directory.Exists(path) && !Directory.Exists(disabledPath))
                        {
                            BackupDirectory(path);
                            Directory.Move(path, disabledPath);
                            disabled++;
                        }
                    }

                    // The undo is a manual rename that drops the suffix. UndoInstructions carries
                    // that step in Arabic only.
                    return new FixResult
                    {
                        Success = true,
                        Message = $"تم تعطيل {disabled} مجلد إضافات (أعد تشغيل البرنامج للاختبار)",
                        MessageEn = $"Disabled {disabled} add-in folders (restart to test)",
                        RequiresRestart = true,
                        CanUndo = true,
                        UndoInstructions = "أعد تسمية المجلد بإزالة .disabled_by_AHM"
                    };
                }
                catch (Exception ex)
                {
                    return new FixResult { Success = false, Message = ex.Message };
                }
            });
        }

        private async Task<FixResult> CleanBackupFilesAsync(InstalledProduct product)
        {
            // Searches Documents and Desktop recursively for five backup, autosave and lock-file
            // patterns, deleting matches last written more than seven days ago. No copy is kept.
            // Each root-and-pattern search has its own try, so one failure loses only that pattern
            // in that root.
            return await Task.Run(() =>
            {
                int deleted = 0;
                long freed = 0;

                var searchPaths = new List<string>();

                var docPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                searchPaths.Add(docPath);

                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                searchPaths.Add(desktopPath);

                var patterns = new[] { "*.bak", "*.sv$", "*.ac$", "*.dwl", "*.dwl2" };

                foreach (var path in searchPaths)
                {
                    if (!Directory.Exists(path)) continue;

                    foreach (var pattern in patterns)
                    {
                        try
                        {
                            var files = Directory.GetFiles(path, pattern, BackupSearchOptions);
                            foreach (var file in files)
                            {
                                try
                                {
                                    var fi = new FileInfo(file);
                                    // حذف فقط الملفات الأقدم من 7 أيام
                                    if (fi.LastWriteTime < DateTime.Now.AddDays(-7))
                                    {
                                        // Example: run on day 20, the cutoff is day 13, so a .bak
                                        // written on day 12 is deleted and one written on day 14
                                        // is kept.
                                        freed += fi.Length;
                                        fi.Delete();
                                        deleted++;
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }

                // Success is reported whatever was found, including when neither folder exists.
                return new FixResult
                {
                    Success = true,
                    Message = $"تم حذف {deleted} ملف احتياطي ({FormatBytes(freed)})",
                    MessageEn = $"Deleted {deleted} backup files ({FormatBytes(freed)})"
                };
            });
        }

        private async Task<FixResult> RestartPrintSpoolerAsync()
        {
            // Restarts the Windows print spooler by running "net stop spooler" and then "net start
            // spooler" as separate processes. Outside preview mode, ExecuteFixAsync lets this run
            // only when the process is already elevated.
            return await Task.Run(() =>
            {
                try
                {
                    // UseShellExecute must be true for the "runas" verb, which requests elevation.
                    // If elevation is declined, Process.Start throws and the catch returns a
                    // failed result.
                    var stopInfo = new ProcessStartInfo("net", "stop spooler")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    // WaitForExit(10000) waits at most 10 seconds and does not kill the process on
                    // timeout. With shell execute, Process.Start can return null, hence the
                    // null-conditional.
                    using (var stop = Process.Start(stopInfo))
                        stop?.WaitForExit(10000);
                    // The start command is launched 2 seconds after the stop command has exited or
                    // its wait has timed out, blocking this thread-pool thread meanwhile.
                    Thread.Sleep(2000);

                    var startInfo = new ProcessStartInfo("net", "start spooler")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    using (var start = Process.Start(startInfo))
                        start?.WaitForExit(10000);

                    // Success here means both commands were launched and waited on; their exit
                    // codes are not read.
                    return new FixResult
                    {
                        Success = true,
                        Message = "تم إعادة تشغيل خدمة الطباعة",
                        MessageEn = "Print Spooler service restarted"
                    };
                }
                catch (Exception ex)
                {
                    return new FixResult
                    {
                        Success = false,
                        Message = $"فشل (تحتاج صلاحيات مدير): {ex.Message}",
                        MessageEn = $"Failed (requires admin): {ex.Message}"
                    };
                }
            });
        }

        private async Task<FixResult> ResetUserProfileAsync(InstalledProduct product)
        {
            // Moves the product's roaming settings folder aside under a timestamped name, after
            // copying its top-level files into the session backup. The next launch then finds no
            // folder at the original path. The path rule is the same as in the preview's switch in
            // DryRunAnalyzeAsync.
            return await Task.Run(() =>
            {
                try
                {
                    var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string? profileDir = null;

                    switch (product.Product)
                    {
                        case AutodeskProduct.AutoCAD:
                        case AutodeskProduct.Civil3D:
                            profileDir = Path.Combine(appDataPath, "Autodesk", $"AutoCAD {product.Version}");
                            break;
                        case AutodeskProduct.Revit:
                            profileDir = Path.Combine(appDataPath, "Autodesk", "Revit", $"Autodesk Revit {product.Version}");
                            break;
                        case AutodeskProduct.Inventor:
                            profileDir = Path.Combine(appDataPath, "Autodesk", $"Inventor {product.Version}");
                            break;
                    }

                    // An unsupported product kind and a missing folder both give a failed result
                    // with nothing changed.
                    if (profileDir == null || !Directory.Exists(profileDir))
                        return new FixResult { Success = false, Message = "لم يتم العثور على مجلد الإعدادات", MessageEn = "Settings folder not found" };

                    // نسخ احتياطي
                    BackupDirectory(profileDir);

                    // إعادة تسمية بدل حذف
                    var newDir = profileDir + $".backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                    // The new name appends the local time to the second, so resets in different
                    // seconds get distinct names. Move throws if the folder is in use or the
                    // target exists; the catch then fails the fix and the folder keeps its name.
                    Directory.Move(profileDir, newDir);

                    // UndoInstructions holds both full paths so the rename can be reversed by
                    // hand.
                    return new FixResult
                    {
                        Success = true,
                        Message = "تم إعادة تسمية مجلد الإعدادات (سيُنشأ مجلد جديد عند التشغيل)",
                        MessageEn = "Settings folder renamed (new one will be created on launch)",
                        RequiresRestart = true,
                        CanUndo = true,
                        UndoInstructions = $"أعد تسمية المجلد:\n{newDir}\nإلى:\n{profileDir}"
                    };
                }
                catch (Exception ex)
                {
                    return new FixResult { Success = false, Message = ex.Message };
                }
            });
        }

        // ===== مساعدات النسخ الاحتياطي =====

        private void BackupFile(string filePath)
        {
            // Copies one file into the session backup folder, creating the folder if needed. Any
            // failure is swallowed, so the caller's deletion goes ahead either way.
            try
            {
                if (!Directory.Exists(_backupDir))
                    Directory.CreateDirectory(_backupDir);
                // Files are stored by name only, without their folder path; a file of the same
                // name from another folder gets a numbered name beside the first.
                var backupPath = Path.Combine(_backupDir, Path.GetFileName(filePath));
                // Example: backing up a.log when a.log and a_2.log are already there tries a_2.log
                // first, then settles on a_3.log.
                for (int n = 2; File.Exists(backupPath); n++)
                    backupPath = Path.Combine(_backupDir, $"{Path.GetFileNameWithoutExtension(filePath)}_{n}{Path.GetExtension(filePath)}");
                // overwrite is true, but the loop has already found a free name, so no earlier
                // copy is replaced.
                File.Copy(filePath, backupPath, true);
            }
            catch { }
        }

        private void BackupDirectory(string dirPath)
        {
            // Copies at most 50 files from the top level of the folder into a backup subfolder
            // named after the folder's last path segment. Nested folders are not copied, and which
            // 50 files are taken follows the order GetFiles returns. Errors are swallowed, so the
            // caller's rename still happens.
            try
            {
                var dirName = Path.GetFileName(dirPath);
                var backupSubDir = Path.Combine(_backupDir, dirName);
                if (!Directory.Exists(backupSubDir))
                    Directory.CreateDirectory(backupSubDir);

                // نسخ أول 50 ملف فقط
                foreach (var file in Directory.GetFiles(dirPath).Take(50))
                {
                    try { File.Copy(file, Path.Combine(backupSubDir, Path.GetFileName(file)), true); }
                    catch { }
                }
            }
            catch { }
        }

        private void BackupRegistryKey(string keyPath)
        {
            // Saves a current-user key's values as text lines in the session backup folder: a
            // header with the full key path, then one "name"="value" line per value, using each
            // value's string form. Subkeys are not included. The folder is not created here;
            // ExecuteFixAsync creates it before any fix runs.
            try
            {
                // Example: the key path A\B\General becomes the file reg_A_B_General.reg.txt.
                // Backing up the same key again in one session overwrites that file.
                var safeName = keyPath.Replace('\\', '_') + ".reg.txt";
                var backupPath = Path.Combine(_backupDir, $"reg_{safeName}");

                using var key = Registry.CurrentUser.OpenSubKey(keyPath, false);
                if (key == null) return;

                var values = new List<string> { $"[HKEY_CURRENT_USER\\{keyPath}]" };
                foreach (var name in key.GetValueNames())
                {
                    var val = key.GetValue(name);
                    values.Add($"\"{name}\"=\"{val}\"");
                }
                File.WriteAllLines(backupPath, values);
            }
            catch { }
        }

        // ===== تنسيق =====

        private string FormatBytes(long bytes)
        {
            // Base-1024 units with one decimal: 512 gives "512 B", 1536 gives "1.5 KB", and
            // 3,145,728 gives "3.0 MB". Sizes of a gigabyte or more stay in MB, so 2 GiB reads
            // "2048.0 MB". The decimal separator follows the current culture.
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }

        private void ReportProgress(int percent, string statusAr, string statusEn)
        {
            // Builds new event args on every call. With no subscribers, the null-conditional makes
            // the call a no-op.
            ProgressChanged?.Invoke(this, new FixProgressEventArgs
            {
                PercentComplete = percent,
                Status = statusAr,
                StatusEn = statusEn
            });
        }
    }
}
