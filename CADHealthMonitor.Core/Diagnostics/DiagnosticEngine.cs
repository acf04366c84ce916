/*
 * Runs a twelve-phase diagnosis of one installed product and returns a DiagnosticReport.
 * RunAnalysisAsync admits one run at a time through a semaphore. ExecuteAnalysisPipelineAsync then
 * fills the report step by step: description analysis, session context, system checks, log
 * collection and parsing through a per-product adapter, knowledge-base matching, correlation,
 * root-cause ranking, a health score, recommended actions and a confidence score. Later phases
 * read what earlier phases stored on the report, so the phase order matters. Progress is raised as
 * events, and most user-facing text is produced in the current language and in English side by
 * side.
 */
using CADHealthMonitor.Core.Adapters;
using CADHealthMonitor.Core.Detection;
using CADHealthMonitor.Core.KnowledgeBase;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.TextAnalysis;

namespace CADHealthMonitor.Core.Diagnostics;

/// <summary>
/// Creates all of its analysis components in the constructor and keeps them for its lifetime; the
/// current language is the only field that changes afterwards.
/// </summary>
public class DiagnosticEngine
{
    /// <summary>
    /// Single-permit gate. A free permit means no run is active. RunAnalysisAsync takes it without
    /// waiting and releases it when the pipeline returns or throws.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    private readonly KnowledgeBaseLoader _knowledgeBase;
    private readonly TextAnalyzer _textAnalyzer;
    private readonly ProductDetector _productDetector;
    /// <summary>
    /// Maps each supported product to the adapter that parses its log files. A product missing from
    /// this map yields no parsed log entries.
    /// </summary>
    private readonly Dictionary<AutodeskProduct, IProductAdapter> _adapters;
    private readonly IssueCorrelator _correlator;
    /// <summary>
    /// Orders both individual issues and correlation groups.
    /// </summary>
    private readonly RootCauseRanker _ranker;
    private readonly SystemDiagnosticEngine _systemDiagnostics;
    /// <summary>
    /// Language code for the primary-language text. It is read when the report is created, in
    /// MatchProblems and for the conclusion, while GenerateActions uses the value copied onto the
    /// report. A SetLanguage call during a run therefore affects only the steps that read the field
    /// afterwards.
    /// </summary>
    private string _language;

    /// <summary>
    /// True while the single permit is held, that is, between a successful acquire in
    /// RunAnalysisAsync and its release in the finally block.
    /// </summary>
    public bool IsAnalysisRunning => _scanLock.CurrentCount == 0;

    /// <summary>
    /// Raised synchronously from ReportProgress inside the pipeline's try block. An exception
    /// thrown by a handler therefore ends the run through the generic catch and is recorded as an
    /// ANALYSIS-ERROR issue.
    /// </summary>
    public event EventHandler<AnalysisProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Defaults to the "ar" language code. The constructor only creates components and loads no
    /// data; loading is left to InitializeAsync.
    /// </summary>
    public DiagnosticEngine(string language = "ar")
    {
        _language = language;
        _knowledgeBase = new KnowledgeBaseLoader();
        _textAnalyzer = new TextAnalyzer();
        _productDetector = new ProductDetector();
        _correlator = new IssueCorrelator();
        _ranker = new RootCauseRanker();
        _systemDiagnostics = new SystemDiagnosticEngine();

        // Four products have adapters. Any other AutodeskProduct value still runs the pipeline but
        // parses no logs and gets the "XX" report-id prefix.
        _adapters = new Dictionary<AutodeskProduct, IProductAdapter>
        {
            { AutodeskProduct.AutoCAD, new AutoCADAdapter() },
            { AutodeskProduct.Revit, new RevitAdapter() },
            { AutodeskProduct.Civil3D, new Civil3DAdapter() },
            { AutodeskProduct.Inventor, new InventorAdapter() }
        };
    }

    /// <summary>
    /// Runs the knowledge-base loading on the thread pool so the caller's thread is not blocked.
    /// Both the current language and English are loaded because MatchProblems looks up translations
    /// in both.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Task.Run(() =>
        {
            _knowledgeBase.LoadDatabase();
            _knowledgeBase.LoadTranslations(_language);
            _knowledgeBase.LoadTranslations("en");
        });
    }

    /// <summary>
    /// Public entry point. When another run holds the lock, it returns a "BUSY" placeholder report
    /// instead of waiting, so callers tell a refusal from a real result by ReportId or by a
    /// HealthScore of -1. Cancellation surfaces as OperationCanceledException, while any other
    /// failure inside the pipeline comes back as a normal report carrying an ANALYSIS-ERROR issue.
    /// </summary>
    public async Task<DiagnosticReport> RunAnalysisAsync(
        InstalledProduct product,
        string? userDescription = null,
        int daysBack = 30,
        CancellationToken cancellationToken = default)
    {
        // With a zero timeout, WaitAsync returns false immediately when the permit is taken. If
        // the token is already cancelled, it throws OperationCanceledException before any report
        // is built, and no permit is held, so no release is needed.
        if (!await _scanLock.WaitAsync(0, cancellationToken))
        {
            Logger.Warning("Analysis already running, request ignored");
            // Placeholder with a health score of -1, a value real scoring never produces because
            // CalculateHealthSummary clamps the score to 0..100. Its message is fixed Arabic plus
            // English, whatever _language holds.
            return new DiagnosticReport
            {
                ReportId = "BUSY",
                GeneratedAt = DateTime.Now,
                Language = _language,
                ProductInfo = product,
                HealthSummary = new HealthSummary
                {
                    HealthScore = -1,
                    Status = HealthStatus.Warning,
                    ShortConclusion = "يوجد تحليل جارٍ بالفعل، انتظر حتى ينتهي",
                    ShortConclusionEn = "Analysis already running, please wait"
                }
            };
        }

        try
        {
            // Awaiting inside the try keeps the permit held until the whole pipeline has
            // completed, including its asynchronous phases.
            return await ExecuteAnalysisPipelineAsync(product, userDescription, daysBack, cancellationToken);
        }
        finally
        {
            // Reached only after a successful acquire, whether the run succeeds, is cancelled or
            // fails, so a failed run cannot leave IsAnalysisRunning stuck at true.
            _scanLock.Release();
        }
    }

    /// <summary>
    /// Builds the report in phases that each write one part of it. A cancellation check between
    /// phases stops work at the next boundary. A non-cancellation exception abandons the remaining
    /// phases, so the returned report may lack the health summary, actions and confidence.
    /// </summary>
    private async Task<DiagnosticReport> ExecuteAnalysisPipelineAsync(
        InstalledProduct product,
        string? userDescription,
        int daysBack,
        CancellationToken cancellationToken)
    {
        // Header fields are set before any phase runs, so even an error report carries an id, a
        // timestamp, the language and the product.
        var report = new DiagnosticReport
        {
            ReportId = GenerateReportId(product.Product),
            GeneratedAt = DateTime.Now,
            Language = _language,
            Tier = ReportTier.Pro,
            ProductInfo = product,
            DaysAnalyzed = daysBack
        };

        Logger.Info($"Starting analysis for {product.DisplayName}");
        Logger.Info($"User description received: '{userDescription ?? "(null)"}'");

        try
        {
            // Phase 1: Analyze user description
            ReportProgress(10, "تحليل وصف المشكلة...", "Analyzing problem description...");

            // An empty or whitespace-only description leaves report.UserDescription as it was
            // created; phase 8 still runs and receives that value.
            if (!string.IsNullOrWhiteSpace(userDescription))
            {
                Logger.Info($"Analyzing user description: {userDescription.Length} chars");
                report.UserDescription = _textAnalyzer.AnalyzeUserInput(userDescription);
                Logger.Info($"Extracted {report.UserDescription?.ExtractedKeywords?.Count ?? 0} keywords");
            }
            else
            {
                Logger.Info("No user description provided");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 2: Get session context
            ReportProgress(20, "جمع معلومات الجلسة...", "Collecting session context...");
            // The context feeds the description comparison, the root-cause ranking and the context
            // multipliers of the health score.
            report.Context = _productDetector.GetSessionContext(product);

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 3: System environment diagnostics
            ReportProgress(25, "فحص بيئة النظام...", "Running system diagnostics...");
            // Only the product is passed, not the token, so this phase is not cancelled midway;
            // cancellation is checked only after it finishes.
            report.SystemDiagnostics = await _systemDiagnostics.RunAllChecksAsync(product.Product);
            Logger.Info($"System diagnostics: {report.SystemDiagnostics.Summary.PassedCount} passed, {report.SystemDiagnostics.Summary.WarningCount} warnings, {report.SystemDiagnostics.Summary.FailedCount} failed");

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 4: Find and analyze log files
            ReportProgress(30, "جمع ملفات اللوج...", "Collecting log files...");
            // daysBack is passed on to file collection. LogFilesAnalyzed records the file count,
            // which CalculateConfidence rewards when it is above five.
            var logFiles = _productDetector.GetLogFiles(product, daysBack);
            report.LogFilesAnalyzed = logFiles.Count;
            Logger.Info($"Found {logFiles.Count} log files");

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 5: Parse log files
            ReportProgress(40, "تحليل ملفات اللوج...", "Analyzing log files...");
            // Entries come back file by file, in the order of logFiles.
            var logEntries = await ParseLogsAsync(product.Product, logFiles, cancellationToken);
            Logger.Info($"Parsed {logEntries.Count} log entries");

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 6: Match problems
            ReportProgress(50, "مطابقة المشاكل...", "Matching problems...");
            // Turns raw entries into at most one issue per knowledge-base problem, already sorted
            // for the later phases.
            report.DetectedIssues = MatchProblems(logEntries, product.Product);
            Logger.Info($"Detected {report.DetectedIssues.Count} issues");

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 7: Issue correlation
            ReportProgress(55, "ربط المشاكل المترابطة...", "Correlating related issues...");
            // Correlation needs at least two issues. With fewer, report.Correlation keeps the
            // value the report was created with, and every later reader guards against null or
            // empty groups.
            if (report.DetectedIssues.Count >= 2)
            {
                report.Correlation = _correlator.Correlate(report.DetectedIssues);
                Logger.Info($"Correlation: {report.Correlation.OriginalCount} issues → {report.Correlation.Groups.Count} groups + {report.Correlation.UngroupedIssues.Count} ungrouped " + $"(reduction: {report.Correlation.ReductionPercent}%)");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 8: Compare with user description
            ReportProgress(65, "مقارنة الوصف بالنتائج...", "Comparing description with results...");
            // Runs even when no description was given, passing UserDescription in whatever state
            // phase 1 left it, together with the issues and the context.
            report.MatchAnalysis = _textAnalyzer.CompareWithDetectedIssues(
                report.UserDescription,
                report.DetectedIssues,
                report.Context);
            Logger.Info($"Match analysis complete. Score: {report.MatchAnalysis?.MatchScore ?? 0}%");

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 9: Root cause ranking
            ReportProgress(70, "تحديد السبب الجذري...", "Ranking root causes...");
            // Ranking works on the full DetectedIssues list, not on the correlated groups.
            report.RootCauseRanking = _ranker.Rank(
                report.DetectedIssues,
                report.MatchAnalysis,
                report.Context,
                daysBack);

            if (report.Correlation is {Groups.Count: > 0})
            {
                // Replaces the correlator's group list with the ranker's result, so the health
                // score and confidence see the ranked groups.
                report.Correlation.Groups = _ranker.RankGroups(
                    report.Correlation.Groups, report.MatchAnalysis, report.Context);
            }

            if (report.RootCauseRanking.MostLikelyCause != null)
            {
                Logger.Info($"Most likely root cause: {report.RootCauseRanking.MostLikelyCause.Issue.ProblemId} " + $"({report.RootCauseRanking.MostLikelyCause.ProbabilityPercent}%)");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 10: Calculate health score
            ReportProgress(80, "حساب نقاط الصحة...", "Calculating health score...");
            // Must follow correlation and the system checks, because the score reads both.
            report.HealthSummary = CalculateHealthSummary(report);

            cancellationToken.ThrowIfCancellationRequested();

            // Phase 11: Generate actions
            ReportProgress(90, "إنشاء التوصيات...", "Generating recommendations...");
            // Reads the Status set in phase 10 to decide on urgent and general advice.
            GenerateActions(report);

            // Phase 12: Calculate confidence
            report.Confidence = CalculateConfidence(report);

            // No cancellation check sits between actions, confidence and this final progress
            // event, so once phase 11 starts the run completes.
            ReportProgress(100, "اكتمل التحليل", "Analysis complete");
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged so that cancellation reaches the caller as an exception rather
            // than as an error report; the outer finally still releases the lock.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is folded into the report as a Medium-severity issue whose
            // MatchedPattern holds the exception message. Issues already detected before the
            // failure stay in the list.
            report.DetectedIssues.Add(new DetectedIssue
            {
                ProblemId = "ANALYSIS-ERROR",
                Severity = Severity.Medium,
                MatchedPattern = ex.Message,
                OccurrenceCount = 1,
                LastSeen = DateTime.Now
            });
        }

        return report;
    }
    /// <summary>
    /// Also loads the translations for the new language. See _language for how a change interacts
    /// with a run in progress.
    /// </summary>
    public void SetLanguage(string language)
    {
        _language = language;
        _knowledgeBase.LoadTranslations(language);
    }

    /// <summary>
    /// Parses the files one at a time, each on the thread pool. A product with no adapter gets an
    /// empty list without any file being read.
    /// </summary>
    private async Task<List<LogEntry>> ParseLogsAsync(
        AutodeskProduct product,
        List<LogFile> logFiles,
        CancellationToken cancellationToken)
    {
        var allEntries = new List<LogEntry>();

        if (!_adapters.TryGetValue(product, out var adapter))
            return allEntries;

        foreach (var logFile in logFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The token given to Task.Run only prevents a parse that has not started yet. A parse
            // already running is not interrupted; the check at the top of the loop catches
            // cancellation before the next file.
            var entries = await Task.Run(() => adapter.ParseLogFile(logFile), cancellationToken);
            allEntries.AddRange(entries);
        }

        return allEntries;
    }

    /// <summary>
    /// Matching is a case-insensitive substring search of each entry's message for each problem's
    /// indicators. Each entry counts toward at most one problem: the first one, in knowledge-base
    /// order, with any indicator found. Repeated hits on the same problem id merge into one issue
    /// that counts occurrences and widens its first- and last-seen range.
    /// </summary>
    private List<DetectedIssue> MatchProblems(
        List<LogEntry> logEntries,
        AutodeskProduct product)
    {
        // Keyed by problem id, so repeated matches update one issue instead of adding duplicates.
        var issueDict = new Dictionary<string, DetectedIssue>();

        var productProblems = _knowledgeBase.GetProductProblems(product);

        foreach (var entry in logEntries)
        {
            foreach (var problem in productProblems)
            {
                // Takes the first of this problem's indicators found in the message. That string
                // becomes MatchedPattern only on the problem's first hit; later hits do not change
                // it.
                var matchedPattern = problem.Indicators.FirstOrDefault(indicator =>
                    entry.Message.Contains(indicator, StringComparison.OrdinalIgnoreCase));

                if (matchedPattern != null)
                {
                    // Example: three entries matching the same problem at 10:05, 09:40 and 11:20
                    // give one issue with OccurrenceCount 3, FirstSeen 09:40 and LastSeen 11:20.
                    if (issueDict.TryGetValue(problem.Id, out var existing))
                    {
                        existing.OccurrenceCount++;
                        if (entry.Timestamp > existing.LastSeen)
                            existing.LastSeen = entry.Timestamp;
                        if (entry.Timestamp < existing.FirstSeen)
                            existing.FirstSeen = entry.Timestamp;
                    }
                    else
                    {
                        // Translations are looked up once per problem, on its first match, in both
                        // the current language and English.
                        var translation = _knowledgeBase.GetTranslation(problem.Id, _language);
                        var translationEn = _knowledgeBase.GetTranslation(problem.Id, "en");

                        // Confidence starts from the problem's ConfidenceWeight. Source marks the
                        // issue as log-derived, unlike the correlated entries built in
                        // GetEffectiveIssues.
                        var issue = new DetectedIssue
                        {
                            ProblemId = problem.Id,
                            Problem = problem,
                            Translation = translation,
                            TranslationEn = translationEn,
                            Severity = problem.GetSeverity(),
                            OccurrenceCount = 1,
                            FirstSeen = entry.Timestamp,
                            LastSeen = entry.Timestamp,
                            MatchedPattern = matchedPattern,
                            Confidence = problem.ConfidenceWeight,
                            Source = "Log"
                        };

                        issueDict[problem.Id] = issue;
                    }
                    break; // نفس الإدخال يطابق مشكلة واحدة فقط
                }
            }
        }

        // Issues are sorted by severity and then by occurrence count.
        // GenerateActions relies on this order when it takes the first three.
        return issueDict.Values
            .OrderByDescending(i => i.Severity)
            .ThenByDescending(i => i.OccurrenceCount)
            .ToList();
    }

    /// <summary>
    /// Turns issue counts, system-check risk and session context into a 0–100 health score and a
    /// status band. Base risk is 25 per Critical, 10 per High and 3 per Medium issue, plus system
    /// risk points; issues of any other severity add nothing. The base is multiplied by the product
    /// of the context multipliers. Each contributor is also recorded as a ScoreModifier that
    /// explains the score.
    /// </summary>
    private HealthSummary CalculateHealthSummary(DiagnosticReport report)
    {
        // Counts use the correlated view when groups exist, so a group of related issues
        // contributes once, with its combined severity, instead of once per member.
        var issues = GetEffectiveIssues(report);
        var summary = new HealthSummary
        {
            CriticalCount = issues.Count(i => i.Severity == Severity.Critical),
            HighCount = issues.Count(i => i.Severity == Severity.High),
            MediumCount = issues.Count(i => i.Severity == Severity.Medium),
            Modifiers = new List<ScoreModifier>()
        };

        // نقاط الخطورة الأساسية
        summary.BaseRisk = summary.CriticalCount * 25 +
                          summary.HighCount * 10 +
                          summary.MediumCount * 3;

        // إضافة نقاط خطورة فحص بيئة النظام
        if (report.SystemDiagnostics?.Summary != null)
        {
            // Positive system risk is added to the base before the multipliers, so the context can
            // amplify it too. Zero or negative points are ignored.
            var systemRiskPoints = report.SystemDiagnostics.Summary.TotalRiskPoints;
            if (systemRiskPoints > 0)
            {
                summary.BaseRisk += systemRiskPoints;
                summary.Modifiers.Add(new ScoreModifier
                {
                    Name = "فحوصات النظام",
                    NameEn = "System Diagnostics",
                    Multiplier = 1.0,
                    Reason = $"{report.SystemDiagnostics.Summary.WarningCount + report.SystemDiagnostics.Summary.FailedCount} مشكلة في بيئة النظام (خطورة: {systemRiskPoints} نقطة)",
                    ReasonEn = $"{report.SystemDiagnostics.Summary.WarningCount + report.SystemDiagnostics.Summary.FailedCount} system environment issues (risk: {systemRiskPoints} points)"
                });
            }
        }

        // تطبيق التعديلات
        summary.ContextMultiplier = 1.0;

        // تعديل حسب حجم الملف
        if (report.Context != null)
        {
            // Multipliers compound. A 600 MB file (×1.2) in a 400-minute session (×1.1) gives
            // 1.32, and with all four conditions the factor reaches about 1.67.
            if (report.Context.FileSizeMB > 500)
            {
                summary.ContextMultiplier *= 1.2;
                summary.Modifiers.Add(new ScoreModifier
                {
                    Name = "ملف كبير",
                    NameEn = "Large File",
                    Multiplier = 1.2,
                    Reason = $"حجم الملف {report.Context.FileSizeMB} MB",
                    ReasonEn = $"File size {report.Context.FileSizeMB} MB"
                });
            }

            // تعديل حسب مدة الجلسة
            if (report.Context.SessionMinutes > 360) // أكثر من 6 ساعات
            {
                summary.ContextMultiplier *= 1.1;
                summary.Modifiers.Add(new ScoreModifier
                {
                    Name = "جلسة طويلة",
                    NameEn = "Long Session",
                    Multiplier = 1.1,
                    Reason = $"مدة الجلسة {report.Context.SessionMinutes / 60} ساعات",
                    ReasonEn = $"Session duration {report.Context.SessionMinutes / 60} hours"
                });
            }

            // تعديل حسب الإضافات
            if (report.Context.AddinsCount > 5)
            {
                // Thresholds are strict: exactly 5 add-ins, like exactly 10 XREFs, 500 MB or 360
                // minutes, leaves the multiplier unchanged.
                summary.ContextMultiplier *= 1.1;
                summary.Modifiers.Add(new ScoreModifier
                {
                    Name = "إضافات كثيرة",
                    NameEn = "Many Add-ins",
                    Multiplier = 1.1,
                    Reason = $"عدد الإضافات {report.Context.AddinsCount}",
                    ReasonEn = $"Add-ins count {report.Context.AddinsCount}"
                });
            }

            // تعديل حسب XREFs
            if (report.Context.XRefCount > 10)
            {
                summary.ContextMultiplier *= 1.15;
                summary.Modifiers.Add(new ScoreModifier
                {
                    Name = "مراجع كثيرة",
                    NameEn = "Many XREFs",
                    Multiplier = 1.15,
                    Reason = $"عدد المراجع {report.Context.XRefCount}",
                    ReasonEn = $"XREF count {report.Context.XRefCount}"
                });
            }
        }

        if (report.Correlation?.Groups.Count > 0)
        {
            // Informational only, with a multiplier of 1.0. Correlation already affects the score
            // through the issue counts taken from GetEffectiveIssues.
            summary.Modifiers.Add(new ScoreModifier
            {
                Name = "ربط مشاكل",
                NameEn = "Issue Correlation",
                Multiplier = 1.0,
                Reason = $"تم دمج {report.Correlation.OriginalCount} مشكلة في {report.Correlation.Groups.Count} مجموعة + {report.Correlation.UngroupedIssues.Count} منفردة",
                ReasonEn = $"Merged {report.Correlation.OriginalCount} issues into {report.Correlation.Groups.Count} groups + {report.Correlation.UngroupedIssues.Count} standalone"
            });
        }

        // حساب النتيجة النهائية
        summary.FinalRisk = (int)(summary.BaseRisk * summary.ContextMultiplier);
        // Example: 1 Critical, 2 High and 3 Medium issues give 25+20+9 = 54, plus 6 system points
        // = 60. Times 1.32 that is 79.2, truncated to 79, so the score is 100−79 = 21, which falls
        // in the Emergency band below 30. A FinalRisk above 100 clamps the score to 0.
        summary.HealthScore = Math.Max(0, 100 - summary.FinalRisk);

        // مكافأة صحية: لا مشاكل حرجة
        if (summary.CriticalCount == 0 && summary.HealthScore > 0)
        {
            // The +5 bonus applies only when there is no Critical issue and the score is above
            // zero, and it is capped at 100. Two High issues give 100−20 = 80, raised to 85, which
            // is banded Good (75–89). Because the bonus comes before the status switch, it can
            // lift a score across a band boundary, for example from 87 to 92, which is Excellent.
            summary.HealthScore = Math.Min(100, summary.HealthScore + 5);
            summary.Modifiers.Add(new ScoreModifier
            {
                Name = "مكافأة استقرار",
                NameEn = "Stability Bonus",
                Multiplier = 1.0,
                Reason = "لا يوجد مشاكل حرجة — النظام مستقر",
                ReasonEn = "No critical issues — system is stable"
            });
        }

        // تحديد الحالة
        summary.Status = summary.HealthScore switch
        {
            >= 90 => HealthStatus.Excellent,
            >= 75 => HealthStatus.Good,
            >= 55 => HealthStatus.Warning,
            >= 30 => HealthStatus.Critical,
            _ => HealthStatus.Emergency
        };

        // الملخص السريع باللغات المختلفة
        summary.ShortConclusion = GenerateConclusion(summary, _language);
        // English is always produced alongside the current language, matching the other paired
        // fields.
        summary.ShortConclusionEn = GenerateConclusion(summary, "en");

        return summary;
    }

    /// <summary>
    /// يجمع المشاكل المتاحة: يستخدم المشاكل المدمجة إذا الربط نشط، وإلا يستخدم المشاكل الأصلية
    /// </summary>
    private List<DetectedIssue> GetEffectiveIssues(DiagnosticReport report)
    {
        // Without groups, the original DetectedIssues list itself is returned, not a copy;
        // CalculateHealthSummary only counts it.
        if (report.Correlation == null || report.Correlation.Groups.Count == 0)
            return report.DetectedIssues;

        var effective = new List<DetectedIssue>();

        // Each group becomes one synthetic issue. Identity, translations and pattern come from its
        // most severe and then most frequent member; severity, occurrence total, time range and
        // confidence come from the group. Each group must hold at least one issue, since First
        // throws on an empty sequence.
        foreach (var group in report.Correlation.Groups)
        {
            // أخذ المشكلة الأشد خطورة والأكثر تكراراً في المجموعة كتمثيل
            var representative = group.Issues
                .OrderByDescending(i => i.Severity)
                .ThenByDescending(i => i.OccurrenceCount)
                .First();

            // A new object is built rather than changing the representative, so
            // report.DetectedIssues keeps its per-problem values.
            effective.Add(new DetectedIssue
            {
                ProblemId = representative.ProblemId,
                Problem = representative.Problem,
                Translation = representative.Translation,
                TranslationEn = representative.TranslationEn,
                Severity = group.CombinedSeverity,
                OccurrenceCount = group.TotalOccurrences,
                FirstSeen = group.FirstSeen,
                LastSeen = group.LastSeen,
                MatchedPattern = representative.MatchedPattern,
                Confidence = group.Confidence,
                Source = $"Correlated ({group.Issues.Count})"
            });
        }

        // إضافة المشاكل المنفردة التي لم تتجمع
        effective.AddRange(report.Correlation.UngroupedIssues);

        // Ungrouped issues are appended unchanged, after all the group representatives.
        return effective;
    }

    /// <summary>
    /// Picks a fixed sentence for the status in Arabic, German, Spanish or Japanese by exact
    /// language code. Any other code, including "en" or an unknown one, gets English.
    /// </summary>
    private string GenerateConclusion(HealthSummary summary, string language)
    {
        return language switch
        {
            "ar" => summary.Status switch
            {
                HealthStatus.Excellent => "النظام في حالة ممتازة ومستقر",
                HealthStatus.Good => "النظام جيد مع بعض الملاحظات البسيطة",
                HealthStatus.Warning => "توجد مشاكل تحتاج اهتمام قريباً",
                HealthStatus.Critical => "حالة حرجة - يُنصح باتخاذ إجراء فوري",
                HealthStatus.Emergency => "حالة طوارئ - خطر فقدان البيانات",
                _ => "غير محدد"
            },
            "de" => summary.Status switch
            {
                HealthStatus.Excellent => "System ist in ausgezeichnetem Zustand",
                HealthStatus.Good => "System ist gut mit kleinen Anmerkungen",
                HealthStatus.Warning => "Probleme erkannt, die bald Aufmerksamkeit erfordern",
                HealthStatus.Critical => "Kritischer Zustand - sofortiges Handeln empfohlen",
                HealthStatus.Emergency => "Notfall - Risiko von Datenverlust",
                _ => "Unbekannt"
            },
            "es" => summary.Status switch
            {
                HealthStatus.Excellent => "Sistema en excelente condicion",
                HealthStatus.Good => "Sistema bien con notas menores",
                HealthStatus.Warning => "Problemas detectados que necesitan atencion pronto",
                HealthStatus.Critical => "Condicion critica - accion inmediata recomendada",
                HealthStatus.Emergency => "Emergencia - riesgo de perdida de datos",
                _ => "Desconocido"
            },
            "ja" => summary.Status switch
            {
                HealthStatus.Excellent => "システムは優秀な状態です",
                HealthStatus.Good => "システムは良好で軽微な注意点があります",
                HealthStatus.Warning => "すぐに対処が必要な問題が検出されました",
                HealthStatus.Critical => "重大な状態 - 即座の対応を推奨",
                HealthStatus.Emergency => "緊急事態 - データ損失のリスク",
                _ => "不明"
            },
            _ => summary.Status switch
            {
                HealthStatus.Excellent => "System is in excellent and stable condition",
                HealthStatus.Good => "System is good with minor notes",
                HealthStatus.Warning => "Issues detected that need attention soon",
                HealthStatus.Critical => "Critical condition - immediate action recommended",
                HealthStatus.Emergency => "Emergency - risk of data loss",
                _ => "Unknown"
            }
        };
    }

    /// <summary>
    /// Rebuilds both action lists from scratch on each call. Immediate actions come from the status
    /// and from the first three DetectedIssues; preventive actions come from those issues'
    /// knowledge-base entries plus two general tips.
    /// </summary>
    private void GenerateActions(DiagnosticReport report)
    {
        report.ImmediateActions = new List<ActionItem>();
        report.PreventiveActions = new List<ActionItem>();

        // Uses the language fixed on the report at creation, falling back to the current field
        // only when the report has none.
        var lang = report.Language ?? _language;

        // إجراءات فورية بناءً على الحالة
        if (report.HealthSummary.Status >= HealthStatus.Critical)
        {
            // The save-copy and restart advice is added only when Status is at or beyond Critical
            // in HealthStatus's declared order, so this comparison depends on the order of the
            // enum's members.
            report.ImmediateActions.Add(new ActionItem
            {
                Title = GetActionText("SaveCopyNow", lang),
                TitleEn = "Save a safe copy immediately",
                Description = GetActionText("SaveCopyNowDesc", lang),
                DescriptionEn = "Use 'Save As' to create a new copy of the file",
                Priority = "Now",
                Importance = Severity.Critical
            });

            report.ImmediateActions.Add(new ActionItem
            {
                Title = GetActionText("RestartApp", lang),
                TitleEn = "Restart the application",
                Description = GetActionText("RestartAppDesc", lang),
                DescriptionEn = "Close the application completely and reopen it",
                Priority = "Now",
                Importance = Severity.Critical
            });
        }

        // إجراءات من المشاكل المكتشفة
        foreach (var issue in report.DetectedIssues.Take(3))
        {
            // أولاً: جرب الحصول على إجراءات مترجمة من قاعدة المعرفة
            var translation = _knowledgeBase.GetTranslation(issue.ProblemId, lang);
            // A translation with a non-empty action list wins. Otherwise the problem's own
            // ImmediateActions are used, with the same text in both title fields.
            if (translation?.Actions != null && translation.Actions.Count > 0)
            {
                // TitleEn pairs each translated action with the English action at the same index.
                // When the English list is shorter or missing, the translated text is reused.
                foreach (var (action, index) in translation.Actions.Select((a, i) => (a, i)))
                {
                    // Skips an action whose translated title is already listed, for example one
                    // shared by two of the top three issues or one equal to a status-based action.
                    if (!report.ImmediateActions.Any(a => a.Title == action))
                    {
                        report.ImmediateActions.Add(new ActionItem
                        {
                            Title = action,
                            TitleEn = issue.Problem?.ImmediateActions?.ElementAtOrDefault(index) ?? action,
                            Priority = "Now",
                            Importance = issue.Severity
                        });
                    }
                }
            }
            else
            {
                // ثانياً: إذا لم توجد ترجمة، استخدم إجراءات المشكلة الأصلية
                // ملحوظة: رسائل التوصية الأساسية لا يجب أن تكون عربية صارمة،
                // لذا فإننا نستخدم المرجع الإنجليزي الرسمي داخل قاعدة البيانات إن لم وجدت الترجمة
                if (issue.Problem?.ImmediateActions != null)
                {
                    foreach (var action in issue.Problem.ImmediateActions)
                    {
                        // Here duplicates are detected by the English title, since both title
                        // fields hold the same database text.
                        if (!report.ImmediateActions.Any(a => a.TitleEn == action))
                        {
                            report.ImmediateActions.Add(new ActionItem
                            {
                                Title = action,
                                TitleEn = action,
                                Priority = "Now",
                                Importance = issue.Severity
                            });
                        }
                    }
                }
            }

            // إجراءات وقائية من قاعدة البيانات
            if (issue.Problem?.PreventiveActions != null)
            {
                // Preventive items are keyed by the database text in TitleEn, which is also the
                // lookup key for GetActionText. An unknown key falls back to that same text as the
                // visible title.
                foreach (var action in issue.Problem.PreventiveActions)
                {
                    if (!report.PreventiveActions.Any(a => a.TitleEn == action))
                    {
                        var preventiveTitle = GetActionText(action, lang);
                        report.PreventiveActions.Add(new ActionItem
                        {
                            Title = preventiveTitle,
                            TitleEn = action,
                            Priority = "Next",
                            Importance = Severity.Medium
                        });
                    }
                }
            }
        }

        // إجراءات وقائية عامة
        if (report.DetectedIssues.Count > 0 || report.HealthSummary.Status >= HealthStatus.Warning)
        {
            // These two general tips are added when any issue was detected or the status is at or
            // beyond Warning. They come after the issue-specific items and are not checked for
            // duplicates.
            report.PreventiveActions.Add(new ActionItem
            {
                Title = GetActionText("SaveWork", lang),
                TitleEn = "Save your work every 30 minutes",
                Priority = "Next",
                Importance = Severity.Medium
            });

            report.PreventiveActions.Add(new ActionItem
            {
                Title = GetActionText("RestartPeriodically", lang),
                TitleEn = "Restart the application every 4 hours",
                Priority = "Next",
                Importance = Severity.Medium
            });
        }

    }

    // ترجمة نصوص الإجراءات
    private string GetActionText(string key, string lang)
    {
        // Builds the whole table on every call. Keys are either fixed action ids or English
        // preventive-action text from the knowledge base; "en" holds only the fixed ids, so
        // English preventive text falls through to the key itself.
        var texts = new Dictionary<string, Dictionary<string, string>>
        {
            ["ar"] = new()
            {
                ["SaveCopyNow"] = "احفظ نسخة آمنة فوراً",
                ["SaveCopyNowDesc"] = "استخدم 'حفظ باسم' لإنشاء نسخة جديدة من الملف",
                ["RestartApp"] = "أعد تشغيل البرنامج",
                ["RestartAppDesc"] = "أغلق البرنامج تماماً ثم أعد فتحه",
                ["SaveWork"] = "احفظ عملك كل 30 دقيقة",
                ["RestartPeriodically"] = "أعد تشغيل البرنامج كل 4 ساعات",
                // إجراءات وقائية من قاعدة البيانات
                ["Regular maintenance"] = "صيانة دورية",
                ["Keep updated"] = "حافظ على التحديث",
                ["Regular saves"] = "حفظ دوري",
                ["Update drivers"] = "تحديث التعريفات",
                ["Check RAM"] = "فحص الذاكرة",
                ["Check hardware"] = "فحص الهاردوير",
                ["Keep software updated"] = "حافظ على تحديث البرنامج",
                ["Check system requirements"] = "تحقق من متطلبات النظام",
                ["Regular backups"] = "نسخ احتياطية دورية",
                ["Use autosave"] = "استخدم الحفظ التلقائي",
                ["Keep drivers updated"] = "حافظ على تحديث التعريفات",
                ["Check GPU temperature"] = "راقب حرارة كرت الشاشة",
                ["Check disk space"] = "تحقق من مساحة القرص",
                ["Use relative paths"] = "استخدم مسارات نسبية",
                ["Organize structure"] = "نظّم الهيكل",
                ["Keep license updated"] = "حافظ على تحديث الترخيص",
                ["Check network"] = "تحقق من الشبكة",
                ["Add RAM"] = "أضف ذاكرة",
                ["Use 64-bit"] = "استخدم نسخة 64-بت",
                ["Use PDF export"] = "استخدم تصدير PDF",
                ["Regular cleanup"] = "تنظيف دوري",
                ["Optimize settings"] = "حسّن الإعدادات",
                ["Regular audits"] = "فحوصات دورية",
                ["Audit weekly"] = "فحص أسبوعي",
                ["Keep model clean"] = "حافظ على نظافة النموذج",
                ["Check network stability"] = "تحقق من استقرار الشبكة",
                ["Sync regularly"] = "زامن بانتظام",
                ["Check data integrity"] = "تحقق من سلامة البيانات",
                ["Keep data clean"] = "حافظ على نظافة البيانات",
                ["Keep references clean"] = "حافظ على نظافة المراجع",
                ["Keep files organized"] = "حافظ على تنظيم الملفات"
            },
            ["en"] = new()
            {
                ["SaveCopyNow"] = "Save a safe copy immediately",
                ["SaveCopyNowDesc"] = "Use 'Save As' to create a new copy of the file",
                ["RestartApp"] = "Restart the application",
                ["RestartAppDesc"] = "Close the application completely and reopen it",
                ["SaveWork"] = "Save your work every 30 minutes",
                ["RestartPeriodically"] = "Restart the application every 4 hours"
            },
            ["de"] = new()
            {
                ["SaveCopyNow"] = "Sichere Kopie sofort speichern",
                ["SaveCopyNowDesc"] = "Verwenden Sie 'Speichern unter' um eine neue Kopie zu erstellen",
                ["RestartApp"] = "Anwendung neu starten",
                ["RestartAppDesc"] = "Schliessen Sie die Anwendung vollstandig und offnen Sie sie erneut",
                ["SaveWork"] = "Arbeit alle 30 Minuten speichern",
                ["RestartPeriodically"] = "Anwendung alle 4 Stunden neu starten",
                // Preventive actions from database (German)
                ["Regular maintenance"] = "Regelmäßige Wartung",
                ["Keep updated"] = "Aktuell halten",
                ["Regular saves"] = "Regelmäßig speichern",
                ["Update drivers"] = "Treiber aktualisieren",
                ["Regular backups"] = "Regelmäßige Backups",
                ["Check RAM"] = "RAM überprüfen",
                ["Check hardware"] = "Hardware überprüfen",
                ["Check disk space"] = "Speicherplatz prüfen",
                ["Use autosave"] = "Automatisches Speichern verwenden",
                ["Regular cleanup"] = "Regelmäßige Bereinigung",
                ["Optimize settings"] = "Einstellungen optimieren",
                ["Regular audits"] = "Regelmäßige Überprüfungen"
            },
            ["es"] = new()
            {
                ["SaveCopyNow"] = "Guardar copia segura inmediatamente",
                ["SaveCopyNowDesc"] = "Use 'Guardar como' para crear una nueva copia del archivo",
                ["RestartApp"] = "Reiniciar la aplicacion",
                ["RestartAppDesc"] = "Cierre la aplicacion completamente y vuelva a abrirla",
                ["SaveWork"] = "Guardar trabajo cada 30 minutos",
                ["RestartPeriodically"] = "Reiniciar aplicacion cada 4 horas",
                // Preventive actions from database (Spanish)
                ["Regular maintenance"] = "Mantenimiento regular",
                ["Keep updated"] = "Mantener actualizado",
                ["Regular saves"] = "Guardar regularmente",
                ["Update drivers"] = "Actualizar controladores",
                ["Regular backups"] = "Copias de seguridad regulares",
                ["Check RAM"] = "Verificar RAM",
                ["Check hardware"] = "Verificar hardware",
                ["Check disk space"] = "Verificar espacio en disco",
                ["Use autosave"] = "Usar guardado automático",
                ["Regular cleanup"] = "Limpieza regular",
                ["Optimize settings"] = "Optimizar configuración",
                ["Regular audits"] = "Auditorías regulares"
            },
            ["ja"] = new()
            {
                ["SaveCopyNow"] = "今すぐ安全なコピーを保存",
                ["SaveCopyNowDesc"] = "「名前を付けて保存」を使用してファイルの新しいコピーを作成",
                ["RestartApp"] = "アプリケーションを再起動",
                ["RestartAppDesc"] = "アプリケーションを完全に閉じてから再度開く",
                ["SaveWork"] = "30分ごとに作業を保存",
                ["RestartPeriodically"] = "4時間ごとにアプリを再起動",
                // Preventive actions from database (Japanese)
                ["Regular maintenance"] = "定期メンテナンス",
                ["Keep updated"] = "最新状態を維持",
                ["Regular saves"] = "定期的に保存",
                ["Update drivers"] = "ドライバを更新",
                ["Regular backups"] = "定期バックアップ",
                ["Check RAM"] = "RAMを確認",
                ["Check hardware"] = "ハードウェアを確認",
                ["Check disk space"] = "ディスク容量を確認",
                ["Use autosave"] = "自動保存を使用",
                ["Regular cleanup"] = "定期クリーンアップ",
                ["Optimize settings"] = "設定を最適化",
                ["Regular audits"] = "定期監査"
            }
        };

        // Lookup order is the requested language, then English, then the key. For example, "Check
        // network" is missing from both "de" and English, so the key text is returned, while "ar"
        // returns its own entry.
        if (texts.TryGetValue(lang, out var localizedTexts))
        {
            if (localizedTexts.TryGetValue(key, out var text))
                return text;
        }

        if (texts["en"].TryGetValue(key, out var enText))
            return enText;

        return key;
    }

    /// <summary>
    /// Starts at 50, adds points for each source of evidence, then caps the total at 98 and maps it
    /// to a level label. Example: 8 log files (+10), a 75% description match (+20), 4 issues (+12),
    /// a 65% top cause (+10) and system checks run (+10) with one failure (+5) sum to 117, which is
    /// capped to 98, "Excellent".
    /// </summary>
    private ConfidenceInfo CalculateConfidence(DiagnosticReport report)
    {
        var score = 50;
        var basis = new List<string>();
        var basisEn = new List<string>();

        if (report.LogFilesAnalyzed > 5)
        {
            score += 10;
            basis.Add($"تم تحليل {report.LogFilesAnalyzed} ملف لوج");
            basisEn.Add($"Analyzed {report.LogFilesAnalyzed} log files");
        }

        // A null MatchAnalysis makes both comparisons false, so a run without a description match
        // adds nothing here.
        if (report.MatchAnalysis?.MatchScore >= 70)
        {
            score += 20;
            basis.Add($"تطابق وصف المستخدم بنسبة {report.MatchAnalysis.MatchScore}%");
            basisEn.Add($"User description matched by {report.MatchAnalysis.MatchScore}%");
        }
        else if (report.MatchAnalysis?.MatchScore >= 50)
        {
            score += 10;
            basis.Add("تطابق جزئي مع وصف المستخدم");
            basisEn.Add("Partial match with user description");
        }

        if (report.DetectedIssues.Count > 0)
        {
            // Adds 3 points per detected issue, at most 15, so five issues already reach the
            // maximum.
            score += Math.Min(15, report.DetectedIssues.Count * 3);
            basis.Add($"تم اكتشاف {report.DetectedIssues.Count} مشكلة");
            basisEn.Add($"Detected {report.DetectedIssues.Count} issues");
        }

        // تعديل الثقة حسب الربط
        if (report.Correlation is {Groups.Count: > 0})
        {
            score += 5;
            basis.Add($"تم ربط {report.Correlation.Groups.Count} مجموعة مشاكل مترابطة");
            basisEn.Add($"Correlated {report.Correlation.Groups.Count} related issue groups");
        }

        // تعديل الثقة حسب وضوح السبب الجذري
        if (report.RootCauseRanking?.MostLikelyCause != null)
        {
            var topCause = report.RootCauseRanking.MostLikelyCause;
            if (topCause.ProbabilityPercent >= 60)
            {
                score += 10;
                basis.Add($"سبب جذري واضح باحتمالية {topCause.ProbabilityPercent}%");
                basisEn.Add($"Clear root cause with {topCause.ProbabilityPercent}% probability");
            }
            else if (topCause.ProbabilityPercent >= 40)
            {
                score += 5;
                basis.Add($"سبب جذري محتمل باحتمالية {topCause.ProbabilityPercent}%");
                basisEn.Add($"Possible root cause with {topCause.ProbabilityPercent}% probability");
            }
        }

        // تعديل الثقة حسب فحوصات النظام
        if (report.SystemDiagnostics?.Checks?.Count > 0)
        {
            // Adds 10 whenever at least one check ran, whatever the outcome, and 5 more when any
            // check failed.
            var systemSummary = report.SystemDiagnostics.Summary;
            score += 10; // فحوصات النظام تعزز الثقة
            basis.Add($"تم فحص {systemSummary.TotalChecks} عنصر في بيئة النظام ({systemSummary.PassedCount} ناجح)");
            basisEn.Add($"Ran {systemSummary.TotalChecks} system environment checks ({systemSummary.PassedCount} passed)");
            if (systemSummary.FailedCount > 0)
            {
                score += 5; // اكتشاف مشاكل حرجة في النظام يعزز الثقة
                basis.Add($"اكتشاف {systemSummary.FailedCount} مشكلة حرجة في النظام");
                basisEn.Add($"Detected {systemSummary.FailedCount} critical system issues");
            }
        }

        // The cap keeps the score below 100 even when every bonus applies. The level thresholds
        // are 80, 60 and 40.
        score = Math.Min(98, score);

        var level = score switch
        {
            >= 80 => "Excellent",
            >= 60 => "High",
            >= 40 => "Medium",
            _ => "Low"
        };

        // The level word is the English label in both explanations; only the surrounding sentence
        // of Explanation is Arabic.
        return new ConfidenceInfo
        {
            Score = score,
            Level = level,
            Explanation = $"مستوى الثقة {level} بناءً على البيانات المتاحة",
            ExplanationEn = $"Confidence level is {level} based on available data",
            Basis = basis,
            BasisEn = basisEn
        };
    }

    /// <summary>
    /// Raises ProgressChanged with a fixed percentage and a status in both languages. It does
    /// nothing when no handler is attached.
    /// </summary>
    private void ReportProgress(int percent, string statusAr, string statusEn)
    {
        ProgressChanged?.Invoke(this, new AnalysisProgressEventArgs
        {
            PercentComplete = percent,
            Status = statusAr,
            StatusEn = statusEn
        });
    }

    /// <summary>
    /// Combines a product prefix with the local time to the second, as "AHM-RV-" followed by a
    /// yyyyMMdd-HHmmss stamp. Two reports for the same product started within the same second get
    /// the same id.
    /// </summary>
    private string GenerateReportId(AutodeskProduct product)
    {
        var prefix = product switch
        {
            AutodeskProduct.AutoCAD => "AC",
            AutodeskProduct.Revit => "RV",
            AutodeskProduct.Civil3D => "C3",
            AutodeskProduct.Inventor => "IN",
            _ => "XX"
        };
        return $"AHM-{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}";
    }
}
