/*
 * Builds a multi-sheet Excel workbook from a DiagnosticReport with ClosedXML, localised into the
 * language chosen per call, and returns it as a byte array or writes it to a file.
 * GenerateExcelReport first sets three instance fields (language code, right-to-left flag and
 * label dictionary), then calls the sheet builders in a fixed order: summary, issues, an optional
 * match sheet, actions and details. Every builder reads those fields through T and the Get*Text
 * helpers, so they are only valid after GenerateExcelReport has set them. Because the fields live
 * on the instance, two calls running at once on the same instance would overwrite each other's
 * language settings. Label text comes from one dictionary per language, with the English set used
 * for any code not recognised.
 */
using ClosedXML.Excel;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Reports;

/// <summary>
/// مولّد تقارير Excel لأداة تشخيص CAD - مترجم بالكامل
/// يدعم تصدير التقرير بأي لغة من اللغات الخمس (ar, en, de, es, ja)
/// </summary>
public class ExcelReportGenerator
{
    /// <summary>
    /// Label lookup for the current call, replaced at the start of every GenerateExcelReport; T
    /// reads it and falls back to the key itself when an entry is missing.
    /// </summary>
    private Dictionary<string, string> _translations = new();
    /// <summary>
    /// Language code for the current call, compared by exact string equality in every helper, so a
    /// code such as "AR" or "en-US" matches none of the per-language branches.
    /// </summary>
    private string _lang = "ar";
    /// <summary>
    /// True only when the language is "ar"; each sheet builder copies it into the sheet's
    /// RightToLeft setting.
    /// </summary>
    private bool _isRtl = true;

    /// <summary>
    /// توليد تقرير Excel
    /// </summary>
    public byte[] GenerateExcelReport(DiagnosticReport report, string? lang = null)
    {
        // The explicit argument wins, then AppLanguage.Current, then "ar". Example: lang null and
        // AppLanguage.Current "de" gives "de". A code outside the five, such as "fr", is still
        // stored: it gets the English label dictionary, enum names from the Get*Text helpers, and
        // the ProblemTranslations branch in the issue and action helpers.
        _lang = lang ?? AppLanguage.Current ?? "ar";
        // Arabic is the only right-to-left language handled here.
        _isRtl = _lang == "ar";
        // Must run before any sheet builder, because T reads this dictionary; without it a second
        // call on the same instance would label sheets with the previous call's language.
        _translations = GetTranslations(_lang);

        // The workbook is disposed when the method returns, after its bytes have been copied out
        // below.
        using var workbook = new XLWorkbook();
        
        // The order of these calls fixes the tab order, because each builder adds its sheet at the
        // end. Sheet names come from T, so the five sheet_* labels must stay distinct within each
        // language, since a workbook cannot hold two sheets with the same name.
        CreateSummarySheet(workbook, report);
        CreateIssuesSheet(workbook, report);
        // The match sheet is skipped when MatchAnalysis is null or has no items. The summary sheet
        // still shows a match-score row whenever MatchAnalysis is non-null, even if the item list
        // is empty.
        if (report.MatchAnalysis != null && report.MatchAnalysis.MatchItems.Any())
            CreateMatchSheet(workbook, report);
        CreateActionsSheet(workbook, report);
        CreateDetailsSheet(workbook, report);

        // The whole workbook is serialised into memory first; ToArray then copies the stream
        // contents into the returned array.
        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// حفظ تقرير Excel في ملف
    /// </summary>
    public void SaveExcelReport(DiagnosticReport report, string filePath, string? lang = null)
    {
        // The full workbook is generated before the file is touched, so a failure during
        // generation leaves any existing file unchanged; WriteAllBytes replaces an existing file
        // at that path.
        var bytes = GenerateExcelReport(report, lang);
        File.WriteAllBytes(filePath, bytes);
    }

    /// <summary>
    /// Writes the first sheet: a title banner, report identity rows, a key-results table (health
    /// score, optional match score, issue count) and the executive summary. A running row counter
    /// moves down the sheet, and "row += 2" leaves one blank row between blocks.
    /// </summary>
    private void CreateSummarySheet(XLWorkbook workbook, DiagnosticReport report)
    {
        var sheet = workbook.Worksheets.Add(T("sheet_summary"));
        sheet.RightToLeft = _isRtl;

        // The banner is merged across A1:F1, wider than the four columns whose widths are set at
        // the end of this method.
        sheet.Cell("A1").Value = "🏥 CAD Health Monitor - " + T("report_title");
        sheet.Range("A1:F1").Merge();
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 18;
        sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#2563EB");
        sheet.Cell("A1").Style.Font.FontColor = XLColor.White;
        sheet.Cell("A1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Content starts at row 3, leaving row 2 empty under the banner.
        int row = 3;
        
        sheet.Cell(row, 1).Value = T("report_id");
        sheet.Cell(row, 2).Value = report.ReportId;
        sheet.Cell(row, 1).Style.Font.Bold = true;
        row++;

        sheet.Cell(row, 1).Value = T("date");
        // The timestamp is written as text in a fixed year-month-day hour:minute pattern, so the
        // cell holds a string rather than an Excel date value.
        sheet.Cell(row, 2).Value = report.GeneratedAt.ToString("yyyy-MM-dd HH:mm");
        sheet.Cell(row, 1).Style.Font.Bold = true;
        row++;

        sheet.Cell(row, 1).Value = T("product");
        // When ProductInfo is null, the translated "unknown" label is shown instead of a product
        // name.
        sheet.Cell(row, 2).Value = report.ProductInfo?.DisplayName ?? T("unknown");
        sheet.Cell(row, 1).Style.Font.Bold = true;
        row += 2;

        sheet.Cell(row, 1).Value = T("key_results");
        sheet.Range(row, 1, row, 4).Merge();
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 1).Style.Font.FontSize = 14;
        row++;

        sheet.Cell(row, 1).Value = T("indicator");
        sheet.Cell(row, 2).Value = T("value");
        sheet.Cell(row, 3).Value = T("status");
        sheet.Range(row, 1, row, 3).Style.Font.Bold = true;
        sheet.Range(row, 1, row, 3).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F4F6");
        row++;

        // The score cell keeps its numeric value; StyleHealthScore then colours it by
        // HealthStatus, while column 3 shows the status word for the current language.
        sheet.Cell(row, 1).Value = T("health_score");
        sheet.Cell(row, 2).Value = report.HealthSummary.HealthScore;
        sheet.Cell(row, 3).Value = GetStatusText(report.HealthSummary.Status);
        sheet.Cell(row, 2).Style.Font.Bold = true;
        sheet.Cell(row, 2).Style.Font.FontSize = 16;
        StyleHealthScore(sheet.Cell(row, 2), report.HealthSummary.Status);
        row++;

        // This row exists only when a match analysis is present, so every row below it shifts down
        // by one when it is. The score is written as text with a percent sign, for example 75
        // becomes "75%".
        if (report.MatchAnalysis != null)
        {
            sheet.Cell(row, 1).Value = T("match_score");
            sheet.Cell(row, 2).Value = $"{report.MatchAnalysis.MatchScore}%";
            sheet.Cell(row, 3).Value = GetMatchLevelText(report.MatchAnalysis.MatchLevel);
            sheet.Cell(row, 2).Style.Font.Bold = true;
            row++;
        }

        sheet.Cell(row, 1).Value = T("issues_count");
        sheet.Cell(row, 2).Value = report.DetectedIssues.Count;
        // Rating by issue count: 0 is excellent, 1 to 3 is good, 4 or more needs attention.
        // Example: 3 issues gives "good", 4 gives "needs_attention".
        sheet.Cell(row, 3).Value = report.DetectedIssues.Count == 0 
            ? T("excellent") 
            : report.DetectedIssues.Count <= 3 ? T("good") : T("needs_attention");
        row += 2;

        sheet.Cell(row, 1).Value = T("executive_summary");
        sheet.Cell(row, 1).Style.Font.Bold = true;
        row++;
        // Only English tries ShortConclusionEn, falling back to ShortConclusion when it is null;
        // every other language, including de, es and ja, shows ShortConclusion as stored.
        sheet.Cell(row, 1).Value = _lang == "en" ? (report.HealthSummary.ShortConclusionEn ?? report.HealthSummary.ShortConclusion) : report.HealthSummary.ShortConclusion;
        sheet.Range(row, 1, row, 4).Merge();
        sheet.Cell(row, 1).Style.Alignment.WrapText = true;

        // Widths apply to the first four columns only; columns E and F, covered by the merged
        // banner, keep their default width.
        sheet.Column(1).Width = 20;
        sheet.Column(2).Width = 30;
        sheet.Column(3).Width = 20;
        sheet.Column(4).Width = 20;
    }

    /// <summary>
    /// Writes a numbered table of detected issues under a banner: header at row 3, one row per
    /// issue from row 4, localised title, description and severity, and a coloured severity cell.
    /// An empty list gets a single merged message row instead.
    /// </summary>
    private void CreateIssuesSheet(XLWorkbook workbook, DiagnosticReport report)
    {
        var sheet = workbook.Worksheets.Add(T("sheet_issues"));
        sheet.RightToLeft = _isRtl;

        sheet.Cell("A1").Value = "🔍 " + T("detected_issues");
        sheet.Range("A1:F1").Merge();
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 16;
        sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#EF4444");
        sheet.Cell("A1").Style.Font.FontColor = XLColor.White;

        int row = 3;
        sheet.Cell(row, 1).Value = "#";
        sheet.Cell(row, 2).Value = T("code");
        sheet.Cell(row, 3).Value = T("title");
        sheet.Cell(row, 4).Value = T("description");
        sheet.Cell(row, 5).Value = T("severity");
        sheet.Cell(row, 6).Value = T("occurrences");
        sheet.Range(row, 1, row, 6).Style.Font.Bold = true;
        sheet.Range(row, 1, row, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F4F6");
        row++;

        int num = 1;
        foreach (var issue in report.DetectedIssues)
        {
            // Post-increment numbers the rows 1, 2, 3 in list order.
            sheet.Cell(row, 1).Value = num++;
            sheet.Cell(row, 2).Value = issue.ProblemId;
            // Title and description go through helpers that choose a text source by language, with
            // fallbacks when a translation is missing.
            sheet.Cell(row, 3).Value = GetIssueTitle(issue);
            sheet.Cell(row, 4).Value = GetIssueDescription(issue);
            sheet.Cell(row, 5).Value = GetSeverityText(issue.Severity);
            // The occurrence count is written as a number, so it sorts numerically under the
            // autofilter.
            sheet.Cell(row, 6).Value = issue.OccurrenceCount;
            
            // Styling is applied after the value, and only to the severity column, using the same
            // enum value that produced the text.
            StyleSeverity(sheet.Cell(row, 5), issue.Severity);
            row++;
        }

        // With no issues, row is still 4 here, so the message goes directly under the header and
        // is merged across all six columns.
        if (report.DetectedIssues.Count == 0)
        {
            sheet.Cell(row, 1).Value = "✅ " + T("no_issues");
            sheet.Range(row, 1, row, 6).Merge();
            sheet.Cell(row, 1).Style.Font.FontColor = XLColor.Green;
            sheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        // Column 4 is widest because it holds the free-text description.
        sheet.Column(1).Width = 5;
        sheet.Column(2).Width = 15;
        sheet.Column(3).Width = 30;
        sheet.Column(4).Width = 50;
        sheet.Column(5).Width = 12;
        sheet.Column(6).Width = 10;
        
        // The filter covers the header row through the last data row; row is one past the last
        // issue. Example: 2 issues fill rows 4 and 5, row ends at 6, so the range is rows 3 to 5.
        // It is skipped when there are no issues, leaving the message row outside any filter.
        if (report.DetectedIssues.Any())
            sheet.Range(3, 1, row - 1, 6).SetAutoFilter();
    }

    /// <summary>
    /// Writes the match-analysis sheet: overall score, level and summary in fixed cells A3 to B5,
    /// then from row 7 a table comparing each phrase the user mentioned with the evidence the
    /// system found. It is only called when MatchAnalysis is non-null and has items, which is what
    /// the null-forgiving operator below relies on.
    /// </summary>
    private void CreateMatchSheet(XLWorkbook workbook, DiagnosticReport report)
    {
        var sheet = workbook.Worksheets.Add(T("sheet_match"));
        sheet.RightToLeft = _isRtl;

        sheet.Cell("A1").Value = "🔗 " + T("match_analysis");
        sheet.Range("A1:D1").Merge();
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 16;
        sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#8B5CF6");
        sheet.Cell("A1").Style.Font.FontColor = XLColor.White;

        sheet.Cell("A3").Value = T("total_match_score");
        sheet.Cell("A3").Style.Font.Bold = true;
        // The score is written as text with a percent sign, as on the summary sheet.
        sheet.Cell("B3").Value = $"{report.MatchAnalysis!.MatchScore}%";
        sheet.Cell("B3").Style.Font.Bold = true;
        sheet.Cell("B3").Style.Font.FontSize = 18;

        sheet.Cell("A4").Value = T("level");
        sheet.Cell("A4").Style.Font.Bold = true;
        sheet.Cell("B4").Value = GetMatchLevelText(report.MatchAnalysis.MatchLevel);

        sheet.Cell("A5").Value = T("summary");
        sheet.Cell("A5").Style.Font.Bold = true;
        // Arabic uses SummaryText directly; every other language tries DisplaySummaryText, then
        // SummaryTextEn, then SummaryText, taking the first that is not null.
        sheet.Cell("B5").Value = _lang == "ar" 
            ? report.MatchAnalysis.SummaryText 
            : report.MatchAnalysis.DisplaySummaryText ?? report.MatchAnalysis.SummaryTextEn ?? report.MatchAnalysis.SummaryText;
        // The summary spans B5:D5 with wrapping, so long text grows the row instead of spilling
        // into the neighbouring cells.
        sheet.Range("B5:D5").Merge();
        sheet.Cell("B5").Style.Alignment.WrapText = true;

        int row = 7;
        sheet.Cell(row, 1).Value = "#";
        sheet.Cell(row, 2).Value = T("user_mentioned");
        sheet.Cell(row, 3).Value = T("system_found");
        sheet.Cell(row, 4).Value = T("matched_q");
        sheet.Range(row, 1, row, 4).Style.Font.Bold = true;
        sheet.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F4F6");
        row++;

        int num = 1;
        foreach (var item in report.MatchAnalysis.MatchItems)
        {
            sheet.Cell(row, 1).Value = num++;
            sheet.Cell(row, 2).Value = item.UserPhrase;
            // Unmatched items show the translated "not found" label instead of DetectedEvidence.
            sheet.Cell(row, 3).Value = item.IsMatched ? item.DetectedEvidence : T("not_found");
            sheet.Cell(row, 4).Value = item.IsMatched ? T("yes") : T("no");
            // The yes/no cell is coloured green when matched and red otherwise.
            sheet.Cell(row, 4).Style.Font.FontColor = item.IsMatched ? XLColor.Green : XLColor.Red;
            row++;
        }

        sheet.Column(1).Width = 5;
        sheet.Column(2).Width = 35;
        sheet.Column(3).Width = 35;
        sheet.Column(4).Width = 12;
    }

    /// <summary>
    /// Writes the actions sheet with up to two blocks, immediate and then preventive, each with a
    /// coloured banner, a header row and numbered rows. A block is left out entirely when its list
    /// is empty; with both empty, only the title banner remains.
    /// </summary>
    private void CreateActionsSheet(XLWorkbook workbook, DiagnosticReport report)
    {
        var sheet = workbook.Worksheets.Add(T("sheet_actions"));
        sheet.RightToLeft = _isRtl;

        sheet.Cell("A1").Value = "⚡ " + T("required_actions");
        sheet.Range("A1:D1").Merge();
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 16;
        sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#F59E0B");
        sheet.Cell("A1").Style.Font.FontColor = XLColor.White;

        // Shared row counter; the preventive block starts wherever the immediate block ended.
        int row = 3;

        if (report.ImmediateActions.Any())
        {
            sheet.Cell(row, 1).Value = "🔴 " + T("immediate_actions");
            sheet.Range(row, 1, row, 4).Merge();
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
            row++;

            sheet.Cell(row, 1).Value = "#";
            sheet.Cell(row, 2).Value = T("action");
            sheet.Cell(row, 3).Value = T("action_en");
            sheet.Cell(row, 4).Value = T("priority");
            sheet.Range(row, 1, row, 4).Style.Font.Bold = true;
            row++;

            int num = 1;
            foreach (var action in report.ImmediateActions)
            {
                sheet.Cell(row, 1).Value = num++;
                // Column 2 holds the title chosen for the current language, while column 3 always
                // shows TitleEn whatever the language, so in English both columns usually carry
                // the same text.
                sheet.Cell(row, 2).Value = GetActionTitle(action);
                sheet.Cell(row, 3).Value = action.TitleEn;
                // Priority is fixed by the block rather than read from the action, and shown in
                // red here.
                sheet.Cell(row, 4).Value = T("immediate");
                sheet.Cell(row, 4).Style.Font.FontColor = XLColor.Red;
                row++;
            }
            // Leaves one blank row between the immediate block and a following preventive block.
            row++;
        }

        if (report.PreventiveActions.Any())
        {
            sheet.Cell(row, 1).Value = "🟡 " + T("preventive_actions");
            sheet.Range(row, 1, row, 4).Merge();
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
            row++;

            sheet.Cell(row, 1).Value = "#";
            sheet.Cell(row, 2).Value = T("action");
            sheet.Cell(row, 3).Value = T("action_en");
            sheet.Cell(row, 4).Value = T("priority");
            sheet.Range(row, 1, row, 4).Style.Font.Bold = true;
            row++;

            // Numbering restarts at 1 for the preventive block, and its priority label is shown in
            // orange.
            int num = 1;
            foreach (var action in report.PreventiveActions)
            {
                sheet.Cell(row, 1).Value = num++;
                sheet.Cell(row, 2).Value = GetActionTitle(action);
                sheet.Cell(row, 3).Value = action.TitleEn;
                sheet.Cell(row, 4).Value = T("preventive");
                sheet.Cell(row, 4).Style.Font.FontColor = XLColor.Orange;
                row++;
            }
        }

        // Columns 2 and 3 are equally wide because they hold the localised title and the English
        // title side by side.
        sheet.Column(1).Width = 5;
        sheet.Column(2).Width = 40;
        sheet.Column(3).Width = 40;
        sheet.Column(4).Width = 12;
    }

    /// <summary>
    /// Writes the details sheet: a score breakdown (base 100, then deductions of 25, 10 and 3 per
    /// critical, high and medium issue), any context modifiers, the final score and an optional
    /// confidence block. The final score is read from HealthSummary.HealthScore rather than
    /// computed from the rows above it, so the sheet presents figures that were computed elsewhere.
    /// </summary>
    private void CreateDetailsSheet(XLWorkbook workbook, DiagnosticReport report)
    {
        var sheet = workbook.Worksheets.Add(T("sheet_details"));
        sheet.RightToLeft = _isRtl;

        sheet.Cell("A1").Value = "📊 " + T("report_details");
        sheet.Range("A1:C1").Merge();
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 16;
        sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#6366F1");
        sheet.Cell("A1").Style.Font.FontColor = XLColor.White;

        int row = 3;
        sheet.Cell(row, 1).Value = T("score_breakdown");
        sheet.Range(row, 1, row, 3).Merge();
        sheet.Cell(row, 1).Style.Font.Bold = true;
        row++;

        sheet.Cell(row, 1).Value = T("base_score");
        // The base of 100 is a constant written here, not a value read from the report.
        sheet.Cell(row, 2).Value = 100;
        row++;

        sheet.Cell(row, 1).Value = T("critical_deduction");
        // Each deduction is the severity count times its weight, written as text. Example:
        // CriticalCount 2 gives "-50" with "(2 × 25)" beside it; a count of 0 gives "-0".
        sheet.Cell(row, 2).Value = $"-{report.HealthSummary.CriticalCount * 25}";
        sheet.Cell(row, 3).Value = $"({report.HealthSummary.CriticalCount} × 25)";
        sheet.Cell(row, 2).Style.Font.FontColor = XLColor.Red;
        row++;

        sheet.Cell(row, 1).Value = T("high_deduction");
        sheet.Cell(row, 2).Value = $"-{report.HealthSummary.HighCount * 10}";
        sheet.Cell(row, 3).Value = $"({report.HealthSummary.HighCount} × 10)";
        sheet.Cell(row, 2).Style.Font.FontColor = XLColor.Red;
        row++;

        sheet.Cell(row, 1).Value = T("medium_deduction");
        sheet.Cell(row, 2).Value = $"-{report.HealthSummary.MediumCount * 3}";
        sheet.Cell(row, 3).Value = $"({report.HealthSummary.MediumCount} × 3)";
        sheet.Cell(row, 2).Style.Font.FontColor = XLColor.Red;
        row++;

        // The modifiers section appears only when the list is non-empty, and the extra row++ puts
        // a blank line before its heading.
        if (report.HealthSummary.Modifiers.Any())
        {
            row++;
            sheet.Cell(row, 1).Value = T("context_modifiers");
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;

            foreach (var mod in report.HealthSummary.Modifiers)
            {
                // Arabic uses Name and Reason; every other language uses NameEn and ReasonEn when
                // they are not null. The multiplier is formatted with two decimals, for example
                // 1.5 becomes "×1.50", and the decimal separator follows the current thread
                // culture.
                sheet.Cell(row, 1).Value = _lang == "ar" ? mod.Name : mod.NameEn ?? mod.Name;
                sheet.Cell(row, 2).Value = $"×{mod.Multiplier:F2}";
                sheet.Cell(row, 3).Value = _lang == "ar" ? mod.Reason : mod.ReasonEn ?? mod.Reason;
                row++;
            }
        }

        // Leaves a blank row before the final score, whether or not modifiers were written.
        row++;
        sheet.Cell(row, 1).Value = T("final_score");
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 2).Value = report.HealthSummary.HealthScore;
        sheet.Cell(row, 2).Style.Font.Bold = true;
        sheet.Cell(row, 2).Style.Font.FontSize = 16;
        // The final score uses the same styling as the health score on the summary sheet, so the
        // two cells match.
        StyleHealthScore(sheet.Cell(row, 2), report.HealthSummary.Status);
        row += 2;

        // The confidence block is written only when the report carries a Confidence object;
        // otherwise the sheet ends at the final score.
        if (report.Confidence != null)
        {
            sheet.Cell(row, 1).Value = T("confidence_level");
            sheet.Range(row, 1, row, 3).Merge();
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;

            sheet.Cell(row, 1).Value = T("percentage");
            // The confidence score is written as text with a percent sign, for example 80 becomes
            // "80%".
            sheet.Cell(row, 2).Value = $"{report.Confidence.Score}%";
            sheet.Cell(row, 2).Style.Font.Bold = true;
            row++;

            sheet.Cell(row, 1).Value = T("level");
            sheet.Cell(row, 2).Value = GetConfidenceLevelText(report.Confidence.Level);
            row++;

            sheet.Cell(row, 1).Value = T("confidence_basis");
            row++;
            // Arabic uses Basis; every other language uses BasisEn when it is not null, otherwise
            // Basis. Each entry becomes one bullet row merged across three columns.
            var basisItems = _lang == "ar" ? report.Confidence.Basis : report.Confidence.BasisEn ?? report.Confidence.Basis;
            foreach (var item in basisItems)
            {
                sheet.Cell(row, 1).Value = "• " + item;
                sheet.Range(row, 1, row, 3).Merge();
                row++;
            }
        }

        // Column 1 is wide enough for the longest translated row labels and the merged bullet text
        // that starts there.
        sheet.Column(1).Width = 30;
        sheet.Column(2).Width = 20;
        sheet.Column(3).Width = 30;
    }

    #region Helper Methods

    /// <summary>
    /// Returns the key itself when the current dictionary has no entry, so a missing label shows up
    /// as its key name instead of raising an error.
    /// </summary>
    private string T(string key)
    {
        return _translations.TryGetValue(key, out var value) ? value : key;
    }

    /// <summary>
    /// Fallback chain by language. Arabic: Translation title, then ProblemId. English:
    /// TranslationEn, then Translation, then ProblemId. Any other code:
    /// ProblemTranslations.GetTitle for that language, then TranslationEn, then Translation, then
    /// ProblemId, so the cell is never null.
    /// </summary>
    private string GetIssueTitle(DetectedIssue issue)
    {
        if (_lang == "ar")
            return issue.Translation?.Title ?? issue.ProblemId;
        if (_lang == "en")
            return issue.TranslationEn?.Title ?? issue.Translation?.Title ?? issue.ProblemId;
        
        // lang أخرى: الأولوية للترجمة الخاصة بكل لغة (ProblemTranslations) ثم TranslationEn
        return ProblemTranslations.GetTitle(issue.ProblemId, _lang) ?? issue.TranslationEn?.Title ?? issue.Translation?.Title ?? issue.ProblemId;
    }

    /// <summary>
    /// Follows the same chain as GetIssueTitle, but ends in an empty string instead of ProblemId,
    /// so an issue with no description at all leaves column 4 blank.
    /// </summary>
    private string GetIssueDescription(DetectedIssue issue)
    {
        if (_lang == "ar")
            return issue.Translation?.Description ?? "";
        if (_lang == "en")
            return issue.TranslationEn?.Description ?? issue.Translation?.Description ?? "";
        
        // lang أخرى: الأولوية للترجمة الخاصة بكل لغة (ProblemTranslations) ثم TranslationEn
        return ProblemTranslations.GetDescription(issue.ProblemId, _lang) ?? issue.TranslationEn?.Description ?? issue.Translation?.Description ?? "";
    }

    /// <summary>
    /// Arabic returns Title as stored and English prefers TitleEn; other codes ask
    /// ProblemTranslations.TranslateAction with both titles and fall back to TitleEn, then Title.
    /// </summary>
    private string GetActionTitle(ActionItem action)
    {
        if (_lang == "ar") return action.Title;
        if (_lang == "en") return action.TitleEn ?? action.Title;
        // ترجمة الإجراءات إلى اللغة المختارة
        return ProblemTranslations.TranslateAction(action.Title, action.TitleEn, _lang) ?? action.TitleEn ?? action.Title;
    }

    /// <summary>
    /// Sets a background and font colour pair for a health-score cell. Critical and Emergency share
    /// the same background and differ only in font colour; any status not listed gets a white
    /// background with black text.
    /// </summary>
    private void StyleHealthScore(IXLCell cell, HealthStatus status)
    {
        var fill = cell.Style.Fill;
        var font = cell.Style.Font;

        fill.BackgroundColor = status switch
        {
            HealthStatus.Excellent => XLColor.FromHtml("#D1FAE5"),
            HealthStatus.Good => XLColor.FromHtml("#DBEAFE"),
            HealthStatus.Warning => XLColor.FromHtml("#FEF3C7"),
            HealthStatus.Critical => XLColor.FromHtml("#FEE2E2"),
            HealthStatus.Emergency => XLColor.FromHtml("#FEE2E2"),
            _ => XLColor.White
        };

        font.FontColor = status switch
        {
            HealthStatus.Excellent => XLColor.FromHtml("#065F46"),
            HealthStatus.Good => XLColor.FromHtml("#1E40AF"),
            HealthStatus.Warning => XLColor.FromHtml("#92400E"),
            HealthStatus.Critical => XLColor.FromHtml("#991B1B"),
            HealthStatus.Emergency => XLColor.FromHtml("#7F1D1D"),
            _ => XLColor.Black
        };
    }

    /// <summary>
    /// Colours a severity cell; any severity other than High, Medium or Critical, including the
    /// lowest level, gets a white background with black text.
    /// </summary>
    private void StyleSeverity(IXLCell cell, Severity severity)
    {
        var fill = cell.Style.Fill;
        var font = cell.Style.Font;

        fill.BackgroundColor = severity switch
        {
            Severity.High => XLColor.FromHtml("#FEF3C7"),
            Severity.Medium => XLColor.FromHtml("#FEF9C3"),
            Severity.Critical => XLColor.FromHtml("#FEE2E2"),
            _ => XLColor.White
        };

        font.FontColor = severity switch
        {
            Severity.High => XLColor.FromHtml("#92400E"),
            Severity.Medium => XLColor.FromHtml("#854D0E"),
            Severity.Critical => XLColor.FromHtml("#991B1B"),
            _ => XLColor.Black
        };
    }

    // ============ دوال الترجمة ============

    private string GetStatusText(HealthStatus status) => (_lang, status) switch
    {
        ("ar", HealthStatus.Excellent) => "ممتاز",
        ("ar", HealthStatus.Good) => "جيد",
        ("ar", HealthStatus.Warning) => "تحذير",
        ("ar", HealthStatus.Critical) => "حرج",
        ("ar", HealthStatus.Emergency) => "طوارئ",
        ("de", HealthStatus.Excellent) => "Ausgezeichnet",
        ("de", HealthStatus.Good) => "Gut",
        ("de", HealthStatus.Warning) => "Warnung",
        ("de", HealthStatus.Critical) => "Kritisch",
        ("de", HealthStatus.Emergency) => "Notfall",
        ("es", HealthStatus.Excellent) => "Excelente",
        ("es", HealthStatus.Good) => "Bueno",
        ("es", HealthStatus.Warning) => "Advertencia",
        ("es", HealthStatus.Critical) => "Crítico",
        ("es", HealthStatus.Emergency) => "Emergencia",
        ("ja", HealthStatus.Excellent) => "優秀",
        ("ja", HealthStatus.Good) => "良好",
        ("ja", HealthStatus.Warning) => "警告",
        ("ja", HealthStatus.Critical) => "重大",
        ("ja", HealthStatus.Emergency) => "緊急",
        _ => status.ToString()
    };

    /// <summary>
    /// For ar, de, es and ja, any severity not matched by the first three arms falls into that
    /// language's "low" word. English and unrecognised codes fall through to the enum name.
    /// </summary>
    private string GetSeverityText(Severity severity) => (_lang, severity) switch
    {
        ("ar", Severity.Critical) => "حرجة",
        ("ar", Severity.High) => "عالية",
        ("ar", Severity.Medium) => "متوسطة",
        ("ar", _) => "منخفضة",
        ("de", Severity.Critical) => "Kritisch",
        ("de", Severity.High) => "Hoch",
        ("de", Severity.Medium) => "Mittel",
        ("de", _) => "Niedrig",
        ("es", Severity.Critical) => "Crítico",
        ("es", Severity.High) => "Alto",
        ("es", Severity.Medium) => "Medio",
        ("es", _) => "Bajo",
        ("ja", Severity.Critical) => "重大",
        ("ja", Severity.High) => "高",
        ("ja", Severity.Medium) => "中",
        ("ja", _) => "低",
        _ => severity.ToString()
    };

    /// <summary>
    /// Only ar, de, es and ja have words here; English and any other code show the MatchLevel enum
    /// name as it is.
    /// </summary>
    private string GetMatchLevelText(MatchLevel level) => (_lang, level) switch
    {
        ("ar", MatchLevel.Excellent) => "ممتاز",
        ("ar", MatchLevel.Good) => "جيد",
        ("ar", MatchLevel.Partial) => "جزئي",
        ("ar", MatchLevel.Weak) => "ضعيف",
        ("ar", MatchLevel.None) => "لا يوجد",
        ("de", MatchLevel.Excellent) => "Ausgezeichnet",
        ("de", MatchLevel.Good) => "Gut",
        ("de", MatchLevel.Partial) => "Teilweise",
        ("de", MatchLevel.Weak) => "Schwach",
        ("de", MatchLevel.None) => "Keine",
        ("es", MatchLevel.Excellent) => "Excelente",
        ("es", MatchLevel.Good) => "Bueno",
        ("es", MatchLevel.Partial) => "Parcial",
        ("es", MatchLevel.Weak) => "Débil",
        ("es", MatchLevel.None) => "Ninguno",
        ("ja", MatchLevel.Excellent) => "優秀",
        ("ja", MatchLevel.Good) => "良好",
        ("ja", MatchLevel.Partial) => "部分一致",
        ("ja", MatchLevel.Weak) => "弱い",
        ("ja", MatchLevel.None) => "なし",
        _ => level.ToString()
    };

    /// <summary>
    /// The level is lower-cased only for matching, so "High" and "HIGH" both hit the "high" arms.
    /// Arabic always returns the original string unchanged. Any value not listed, and every English
    /// value, is returned as given; a null level matches no string arm and comes back as null.
    /// </summary>
    private string GetConfidenceLevelText(string level) => (_lang, level?.ToLower()) switch
    {
        ("ar", var l) => level,
        ("de", "high") => "Hoch",
        ("de", "medium") => "Mittel",
        ("de", "low") => "Niedrig",
        ("es", "high") => "Alto",
        ("es", "medium") => "Medio",
        ("es", "low") => "Bajo",
        ("ja", "high") => "高",
        ("ja", "medium") => "中",
        ("ja", "low") => "低",
        _ => level
    };

    // ============ قاموس الترجمات ============

    private static Dictionary<string, string> GetTranslations(string lang) => lang switch
    {
        "ar" => new()
        {
            ["sheet_summary"] = "الملخص",
            ["sheet_issues"] = "المشاكل",
            ["sheet_match"] = "تحليل التطابق",
            ["sheet_actions"] = "الإجراءات",
            ["sheet_details"] = "التفاصيل",
            ["report_title"] = "تقرير التشخيص",
            ["report_id"] = "رقم التقرير:",
            ["date"] = "التاريخ:",
            ["product"] = "المنتج:",
            ["unknown"] = "غير محدد",
            ["key_results"] = "النتائج الرئيسية",
            ["indicator"] = "المؤشر",
            ["value"] = "القيمة",
            ["status"] = "الحالة",
            ["health_score"] = "نقاط الصحة",
            ["match_score"] = "نسبة التطابق",
            ["issues_count"] = "عدد المشاكل",
            ["excellent"] = "ممتاز",
            ["good"] = "جيد",
            ["needs_attention"] = "يحتاج اهتمام",
            ["executive_summary"] = "الملخص التنفيذي:",
            ["detected_issues"] = "المشاكل المكتشفة",
            ["code"] = "الكود",
            ["title"] = "العنوان",
            ["description"] = "الوصف",
            ["severity"] = "الخطورة",
            ["occurrences"] = "التكرار",
            ["no_issues"] = "لم يتم اكتشاف مشاكل",
            ["match_analysis"] = "تحليل التطابق",
            ["total_match_score"] = "نسبة التطابق الإجمالية:",
            ["level"] = "المستوى:",
            ["summary"] = "الملخص:",
            ["user_mentioned"] = "ما ذكره المستخدم",
            ["system_found"] = "ما وجده النظام",
            ["matched_q"] = "تطابق؟",
            ["not_found"] = "لم يُعثر عليه",
            ["yes"] = "✅ نعم",
            ["no"] = "❌ لا",
            ["required_actions"] = "الإجراءات المطلوبة",
            ["immediate_actions"] = "الإجراءات الفورية",
            ["preventive_actions"] = "الإجراءات الوقائية",
            ["action"] = "الإجراء",
            ["action_en"] = "الإجراء (إنجليزي)",
            ["priority"] = "الأولوية",
            ["immediate"] = "فوري",
            ["preventive"] = "وقائي",
            ["report_details"] = "تفاصيل التقرير",
            ["score_breakdown"] = "تفصيل حساب النقاط",
            ["base_score"] = "النقاط الأساسية:",
            ["critical_deduction"] = "خصم المشاكل الحرجة:",
            ["high_deduction"] = "خصم المشاكل العالية:",
            ["medium_deduction"] = "خصم المشاكل المتوسطة:",
            ["context_modifiers"] = "معاملات السياق:",
            ["final_score"] = "النتيجة النهائية:",
            ["confidence_level"] = "مستوى الثقة",
            ["percentage"] = "النسبة:",
            ["confidence_basis"] = "أسس الثقة:"
        },
        "de" => new()
        {
            ["sheet_summary"] = "Zusammenfassung",
            ["sheet_issues"] = "Probleme",
            ["sheet_match"] = "Übereinstimmung",
            ["sheet_actions"] = "Maßnahmen",
            ["sheet_details"] = "Details",
            ["report_title"] = "Diagnosebericht",
            ["report_id"] = "Berichts-ID:",
            ["date"] = "Datum:",
            ["product"] = "Produkt:",
            ["unknown"] = "Unbekannt",
            ["key_results"] = "Wichtigste Ergebnisse",
            ["indicator"] = "Indikator",
            ["value"] = "Wert",
            ["status"] = "Status",
            ["health_score"] = "Gesundheit",
            ["match_score"] = "Übereinstimmung",
            ["issues_count"] = "Anzahl Probleme",
            ["excellent"] = "Ausgezeichnet",
            ["good"] = "Gut",
            ["needs_attention"] = "Aufmerksamkeit erforderlich",
            ["executive_summary"] = "Zusammenfassung:",
            ["detected_issues"] = "Erkannte Probleme",
            ["code"] = "Code",
            ["title"] = "Titel",
            ["description"] = "Beschreibung",
            ["severity"] = "Schweregrad",
            ["occurrences"] = "Häufigkeit",
            ["no_issues"] = "Keine Probleme erkannt",
            ["match_analysis"] = "Übereinstimmungsanalyse",
            ["total_match_score"] = "Gesamte Übereinstimmung:",
            ["level"] = "Stufe:",
            ["summary"] = "Zusammenfassung:",
            ["user_mentioned"] = "Benutzerangabe",
            ["system_found"] = "Systemergebnis",
            ["matched_q"] = "Übereinstimmung?",
            ["not_found"] = "Nicht gefunden",
            ["yes"] = "✅ Ja",
            ["no"] = "❌ Nein",
            ["required_actions"] = "Erforderliche Maßnahmen",
            ["immediate_actions"] = "Sofortmaßnahmen",
            ["preventive_actions"] = "Vorbeugende Maßnahmen",
            ["action"] = "Maßnahme",
            ["action_en"] = "Maßnahme (EN)",
            ["priority"] = "Priorität",
            ["immediate"] = "Sofort",
            ["preventive"] = "Vorbeugend",
            ["report_details"] = "Berichtsdetails",
            ["score_breakdown"] = "Punkteaufschlüsselung",
            ["base_score"] = "Basispunktzahl:",
            ["critical_deduction"] = "Abzug kritische Probleme:",
            ["high_deduction"] = "Abzug hohe Probleme:",
            ["medium_deduction"] = "Abzug mittlere Probleme:",
            ["context_modifiers"] = "Kontextmodifikatoren:",
            ["final_score"] = "Endergebnis:",
            ["confidence_level"] = "Konfidenzniveau",
            ["percentage"] = "Prozentsatz:",
            ["confidence_basis"] = "Konfidenzgrundlage:"
        },
        "es" => new()
        {
            ["sheet_summary"] = "Resumen",
            ["sheet_issues"] = "Problemas",
            ["sheet_match"] = "Coincidencia",
            ["sheet_actions"] = "Acciones",
            ["sheet_details"] = "Detalles",
            ["report_title"] = "Informe de Diagnóstico",
            ["report_id"] = "ID del Informe:",
            ["date"] = "Fecha:",
            ["product"] = "Producto:",
            ["unknown"] = "Desconocido",
            ["key_results"] = "Resultados Principales",
            ["indicator"] = "Indicador",
            ["value"] = "Valor",
            ["status"] = "Estado",
            ["health_score"] = "Salud",
            ["match_score"] = "Coincidencia",
            ["issues_count"] = "Número de Problemas",
            ["excellent"] = "Excelente",
            ["good"] = "Bueno",
            ["needs_attention"] = "Necesita atención",
            ["executive_summary"] = "Resumen ejecutivo:",
            ["detected_issues"] = "Problemas Detectados",
            ["code"] = "Código",
            ["title"] = "Título",
            ["description"] = "Descripción",
            ["severity"] = "Severidad",
            ["occurrences"] = "Frecuencia",
            ["no_issues"] = "No se detectaron problemas",
            ["match_analysis"] = "Análisis de Coincidencia",
            ["total_match_score"] = "Coincidencia total:",
            ["level"] = "Nivel:",
            ["summary"] = "Resumen:",
            ["user_mentioned"] = "Descrito por usuario",
            ["system_found"] = "Encontrado por sistema",
            ["matched_q"] = "¿Coincide?",
            ["not_found"] = "No encontrado",
            ["yes"] = "✅ Sí",
            ["no"] = "❌ No",
            ["required_actions"] = "Acciones Requeridas",
            ["immediate_actions"] = "Acciones Inmediatas",
            ["preventive_actions"] = "Acciones Preventivas",
            ["action"] = "Acción",
            ["action_en"] = "Acción (EN)",
            ["priority"] = "Prioridad",
            ["immediate"] = "Inmediato",
            ["preventive"] = "Preventivo",
            ["report_details"] = "Detalles del Informe",
            ["score_breakdown"] = "Desglose de Puntuación",
            ["base_score"] = "Puntuación base:",
            ["critical_deduction"] = "Deducción problemas críticos:",
            ["high_deduction"] = "Deducción problemas altos:",
            ["medium_deduction"] = "Deducción problemas medios:",
            ["context_modifiers"] = "Modificadores de contexto:",
            ["final_score"] = "Resultado final:",
            ["confidence_level"] = "Nivel de Confianza",
            ["percentage"] = "Porcentaje:",
            ["confidence_basis"] = "Base de confianza:"
        },
        "ja" => new()
        {
            ["sheet_summary"] = "概要",
            ["sheet_issues"] = "問題",
            ["sheet_match"] = "一致分析",
            ["sheet_actions"] = "対策",
            ["sheet_details"] = "詳細",
            ["report_title"] = "診断レポート",
            ["report_id"] = "レポートID:",
            ["date"] = "日付:",
            ["product"] = "製品:",
            ["unknown"] = "不明",
            ["key_results"] = "主要結果",
            ["indicator"] = "指標",
            ["value"] = "値",
            ["status"] = "状態",
            ["health_score"] = "健全性",
            ["match_score"] = "一致率",
            ["issues_count"] = "問題数",
            ["excellent"] = "優秀",
            ["good"] = "良好",
            ["needs_attention"] = "要注意",
            ["executive_summary"] = "概要:",
            ["detected_issues"] = "検出された問題",
            ["code"] = "コード",
            ["title"] = "タイトル",
            ["description"] = "説明",
            ["severity"] = "重大度",
            ["occurrences"] = "発生回数",
            ["no_issues"] = "問題は検出されませんでした",
            ["match_analysis"] = "一致分析",
            ["total_match_score"] = "全体の一致率:",
            ["level"] = "レベル:",
            ["summary"] = "概要:",
            ["user_mentioned"] = "ユーザーの説明",
            ["system_found"] = "システムの検出結果",
            ["matched_q"] = "一致?",
            ["not_found"] = "見つかりません",
            ["yes"] = "✅ はい",
            ["no"] = "❌ いいえ",
            ["required_actions"] = "必要な対策",
            ["immediate_actions"] = "緊急対策",
            ["preventive_actions"] = "予防対策",
            ["action"] = "対策",
            ["action_en"] = "対策 (EN)",
            ["priority"] = "優先度",
            ["immediate"] = "緊急",
            ["preventive"] = "予防",
            ["report_details"] = "レポート詳細",
            ["score_breakdown"] = "スコア内訳",
            ["base_score"] = "基本スコア:",
            ["critical_deduction"] = "重大問題の減点:",
            ["high_deduction"] = "高問題の減点:",
            ["medium_deduction"] = "中問題の減点:",
            ["context_modifiers"] = "コンテキスト修正:",
            ["final_score"] = "最終結果:",
            ["confidence_level"] = "信頼度",
            ["percentage"] = "パーセント:",
            ["confidence_basis"] = "信頼度の根拠:"
        },
        _ => new Dictionary<string, string>
        {
            ["sheet_summary"] = "Summary",
            ["sheet_issues"] = "Issues",
            ["sheet_match"] = "Match Analysis",
            ["sheet_actions"] = "Actions",
            ["sheet_details"] = "Details",
            ["report_title"] = "Diagnostic Report",
            ["report_id"] = "Report ID:",
            ["date"] = "Date:",
            ["product"] = "Product:",
            ["unknown"] = "Unknown",
            ["key_results"] = "Key Results",
            ["indicator"] = "Indicator",
            ["value"] = "Value",
            ["status"] = "Status",
            ["health_score"] = "Health Score",
            ["match_score"] = "Match Score",
            ["issues_count"] = "Issues Count",
            ["excellent"] = "Excellent",
            ["good"] = "Good",
            ["needs_attention"] = "Needs attention",
            ["executive_summary"] = "Executive Summary:",
            ["detected_issues"] = "Detected Issues",
            ["code"] = "Code",
            ["title"] = "Title",
            ["description"] = "Description",
            ["severity"] = "Severity",
            ["occurrences"] = "Occurrences",
            ["no_issues"] = "No issues detected",
            ["match_analysis"] = "Match Analysis",
            ["total_match_score"] = "Total match score:",
            ["level"] = "Level:",
            ["summary"] = "Summary:",
            ["user_mentioned"] = "User mentioned",
            ["system_found"] = "System found",
            ["matched_q"] = "Matched?",
            ["not_found"] = "Not found",
            ["yes"] = "✅ Yes",
            ["no"] = "❌ No",
            ["required_actions"] = "Required Actions",
            ["immediate_actions"] = "Immediate Actions",
            ["preventive_actions"] = "Preventive Actions",
            ["action"] = "Action",
            ["action_en"] = "Action (EN)",
            ["priority"] = "Priority",
            ["immediate"] = "Immediate",
            ["preventive"] = "Preventive",
            ["report_details"] = "Report Details",
            ["score_breakdown"] = "Score Breakdown",
            ["base_score"] = "Base score:",
            ["critical_deduction"] = "Critical issues deduction:",
            ["high_deduction"] = "High issues deduction:",
            ["medium_deduction"] = "Medium issues deduction:",
            ["context_modifiers"] = "Context modifiers:",
            ["final_score"] = "Final score:",
            ["confidence_level"] = "Confidence Level",
            ["percentage"] = "Percentage:",
            ["confidence_basis"] = "Confidence basis:"
        }
    };

    #endregion
}
