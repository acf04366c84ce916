/*
 * Renders a DiagnosticReport into an A4 PDF byte array with QuestPDF. The report's Language code
 * picks Arabic, German, Spanish, Japanese or English. GeneratePdfReport takes a label dictionary
 * from GetTranslations, sets the static AppLanguage.Current, tries to load a logo, and then
 * describes one page with a header, a content column of mostly optional sections and a footer with
 * page numbers before rendering it to bytes. Issue, check and action texts go through localization
 * helpers that choose between model fields and the ProblemTranslations or CheckTranslations
 * tables, and free text is flattened to single lines. SavePdfReport can override the language,
 * then writes the generated bytes to a file.
 */
using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CADHealthMonitor.Core.Reports
{
    /// <summary>
    /// مولد تقارير PDF
    /// </summary>
    public class PdfReportGenerator
    {
        /// <summary>
        /// Runs once before the type is first used, so the QuestPDF Community license is set before
        /// any document is built. A failure is logged and swallowed, so type initialization itself
        /// does not throw because of it.
        /// </summary>
        static PdfReportGenerator()
        {
            try
            {
                QuestPDF.Settings.License = LicenseType.Community;
                Logger.Info("QuestPDF license set to Community");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set QuestPDF license", ex);
            }
        }

        /// <summary>
        /// Replaces every line break with one space so the text stays on a single line in its
        /// block. Null becomes the empty string, and the empty string is returned as it is. CRLF is
        /// replaced first, so "a\r\nb" becomes "a b" with one space rather than two. Callers rely
        /// on the null-to-empty behaviour when they test the result with IsNullOrEmpty.
        /// </summary>
        private static string FlattenLineBreaks(string? text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return text.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Builds and renders the whole report. Sections read the report through null-conditional
        /// access, so missing parts are skipped or take defaults instead of throwing. The
        /// operation's start and end are logged, and any exception is logged with
        /// EndOperation(false) and rethrown to the caller.
        /// </summary>
        public byte[] GeneratePdfReport(DiagnosticReport report)
        {
            Logger.StartOperation("Generate PDF Report");

            try
            {
                // A null Language falls back to English. Only the exact code "ar" turns on
                // right-to-left layout and makes the Arabic model fields win in the text choices
                // below.
                string lang = report.Language ?? "en";
                bool isArabic = lang == "ar";
                // L is read with the throwing indexer everywhere below, so each key the layout
                // uses must exist in every dictionary GetTranslations returns. Otherwise a
                // KeyNotFoundException aborts the report.
                var L = GetTranslations(lang);

                // تعيين اللغة للترجمة في PDF
                CADHealthMonitor.Core.Models.AppLanguage.Current = lang;

                // The logo is loaded once, before the layout is described, so the header lambda
                // only has to check for null. A null result just leaves the logo column out of the
                // header row.
                byte[]? logoBytes = LoadLogoBytes();

                // The whole report is one Page description. QuestPDF flows the Content column over
                // as many A4 pages as it needs and repeats the header and footer on each page.
                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // The page is A4 with 30-point margins and 11-point default text. FontSize
                        // calls on individual Text elements below override that default.
                        page.Size(PageSizes.A4);
                        page.Margin(30);
                        page.DefaultTextStyle(x => x.FontSize(11));

                        // Right-to-left reverses the order of row items for Arabic, so the logo,
                        // title and score appear mirrored. The same layout code serves both
                        // directions.
                        if (isArabic)
                        {
                            page.ContentFromRightToLeft();
                        }

                        // ===== Header =====
                        page.Header().Height(90).Column(col =>
                        {
                            // The header is fixed at 90 points high. It holds a row with the
                            // optional logo, the stretching title block and an 80-point score
                            // column, followed by a divider line. The 70-point logo fits inside
                            // that height.
                            col.Item().Row(row =>
                            {
                                // The 75-point logo slot and its 10-point spacer are added only
                                // when logo bytes exist. Without them, the relative title column
                                // takes the freed width.
                                if (logoBytes != null)
                                {
                                    // FitArea scales the image to fit inside the 75 by 70 box
                                    // while keeping its aspect ratio.
                                    row.ConstantItem(75).AlignCenter().AlignMiddle()
                                        .Height(70)
                                        .Image(logoBytes, ImageScaling.FitArea);
                                    row.ConstantItem(10);
                                }

                                row.RelativeItem(1).Column(titleCol =>
                                {
                                    // The product name and the tagline below are fixed strings in
                                    // every language; only the subtitle comes from L.
                                    titleCol.Item().Text("CAD Health Monitor")
                                        .FontSize(20).Bold().FontColor(Colors.Blue.Darken2);
                                    titleCol.Item().Text(L["Subtitle"])
                                        .FontSize(11).FontColor(Colors.Grey.Darken1);
                                    titleCol.Item().PaddingTop(2).Text("Monitor. Diagnose. Protect.")
                                        .FontSize(8).FontColor(Colors.Grey.Medium).Italic();
                                });

                                row.ConstantItem(80).AlignCenter().Column(scoreCol =>
                                {
                                    // A missing HealthSummary shows 100 and takes the Excellent
                                    // color, so a report without a summary renders as healthy
                                    // instead of failing.
                                    scoreCol.Item().AlignCenter().Text($"{report.HealthSummary?.HealthScore ?? 100}")
                                        .FontSize(28).Bold()
                                        .FontColor(GetHealthColor(report.HealthSummary?.Status ?? HealthStatus.Excellent));
                                    scoreCol.Item().AlignCenter().Text(L["HealthScore"])
                                        .FontSize(9).FontColor(Colors.Grey.Darken1);
                                });
                            });

                            col.Item().PaddingTop(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                        });

                        // ===== Content =====
                        page.Content().PaddingVertical(10).Column(mainCol =>
                        {
                            // Invariant culture with an explicit pattern keeps the same digits and
                            // separators for the timestamp in every report language, whatever the
                            // thread culture is.
                            string dateStr = report.GeneratedAt.ToString("yyyy-MM-dd HH:mm",
                                System.Globalization.CultureInfo.InvariantCulture);
                            mainCol.Item().Background(Colors.Grey.Lighten4).Padding(10).Row(infoRow =>
                            {
                                // The info strip is three equal relative columns: id, date and
                                // product.
                                infoRow.RelativeItem(1).Text(L["ReportId"] + ": " + report.ReportId).FontSize(9);
                                infoRow.RelativeItem(1).Text(L["Date"] + ": " + dateStr).FontSize(9);
                                // A missing product prints the fixed text N/A, which is not
                                // translated.
                                infoRow.RelativeItem(1).Text(L["Product"] + ": " + (report.ProductInfo?.DisplayName ?? "N/A")).FontSize(9);
                            });

                            // Up to four equal-width cards are separated by 8-point spacers:
                            // health score, match score, total issues and, only when a system
                            // summary exists, passed checks. Without that summary the last spacer
                            // still stays, and three cards share the width.
                            mainCol.Item().PaddingTop(15).Row(cardsRow =>
                            {
                                cardsRow.RelativeItem(1).Border(1).BorderColor(Colors.Green.Lighten2)
                                    .Background(Colors.Green.Lighten5).Padding(10).Column(c =>
                                    {
                                        c.Item().AlignCenter().Text($"{report.HealthSummary?.HealthScore ?? 100}")
                                            .FontSize(24).Bold().FontColor(Colors.Green.Darken2);
                                        c.Item().AlignCenter().Text(L["HealthScore"]).FontSize(9);
                                    });

                                cardsRow.ConstantItem(8);

                                cardsRow.RelativeItem(1).Border(1).BorderColor(Colors.Purple.Lighten2)
                                    .Background(Colors.Purple.Lighten5).Padding(10).Column(c =>
                                    {
                                        // The match score defaults to 0 when there is no analysis,
                                        // and a percent sign is appended, for example 85%.
                                        c.Item().AlignCenter().Text($"{report.MatchAnalysis?.MatchScore ?? 0}%")
                                            .FontSize(24).Bold().FontColor(Colors.Purple.Darken2);
                                        c.Item().AlignCenter().Text(L["MatchScore"]).FontSize(9);
                                    });

                                cardsRow.ConstantItem(8);

                                // Detected issues are added to failed and warning system checks,
                                // and each missing part counts as zero. For example, 2 issues plus
                                // 1 failed and 1 warning check give 4, which is above 3 and so is
                                // drawn in red.
                                int totalIssues = (report.DetectedIssues?.Count ?? 0) +
                                                  (report.SystemDiagnostics?.Summary?.FailedCount ?? 0) +
                                                  (report.SystemDiagnostics?.Summary?.WarningCount ?? 0);
                                // A count of zero is green, 1 to 3 is orange and more than 3 is
                                // red. The border and background only tell zero from nonzero, so a
                                // red number sits on an orange card.
                                var issueColor = totalIssues == 0 ? Colors.Green.Darken2 :
                                                 totalIssues > 3 ? Colors.Red.Darken2 : Colors.Orange.Darken2;
                                cardsRow.RelativeItem(1)
                                    .Border(1).BorderColor(totalIssues == 0 ? Colors.Green.Lighten2 : Colors.Orange.Lighten2)
                                    .Background(totalIssues == 0 ? Colors.Green.Lighten5 : Colors.Orange.Lighten5)
                                    .Padding(10).Column(c =>
                                    {
                                        c.Item().AlignCenter().Text($"{totalIssues}")
                                            .FontSize(24).Bold().FontColor(issueColor);
                                        c.Item().AlignCenter().Text(L["Issues"]).FontSize(9);
                                    });

                                cardsRow.ConstantItem(8);

                                if (report.SystemDiagnostics?.Summary != null)
                                {
                                    var sysSummary = report.SystemDiagnostics.Summary;
                                    // Failures outrank warnings. Any failed check makes this card
                                    // red even when warnings exist, warnings alone make it orange,
                                    // and otherwise it is green. The border and background use the
                                    // same order.
                                    var sysColor = sysSummary.FailedCount > 0 ? Colors.Red.Darken2 :
                                                   sysSummary.WarningCount > 0 ? Colors.Orange.Darken2 : Colors.Green.Darken2;
                                    cardsRow.RelativeItem(1)
                                        .Border(1).BorderColor(sysSummary.FailedCount > 0 ? Colors.Red.Lighten2 :
                                                               sysSummary.WarningCount > 0 ? Colors.Orange.Lighten2 : Colors.Green.Lighten2)
                                        .Background(sysSummary.FailedCount > 0 ? Colors.Red.Lighten5 :
                                                    sysSummary.WarningCount > 0 ? Colors.Orange.Lighten5 : Colors.Green.Lighten5)
                                        .Padding(10).Column(c =>
                                        {
                                            // The card shows passed over total, for example 7/10.
                                            // Warnings, failures and any other statuses make up
                                            // the difference.
                                            c.Item().AlignCenter().Text($"{sysSummary.PassedCount}/{sysSummary.TotalChecks}")
                                                .FontSize(24).Bold().FontColor(sysColor);
                                            c.Item().AlignCenter().Text(L["SystemChecks"]).FontSize(9);
                                        });
                                }
                            });

                            mainCol.Item().PaddingTop(15).Text(L["ExecutiveSummary"])
                                .FontSize(14).Bold();

                            // The background and the sentence both come from the same status. A
                            // null status gets the grey background, while GetStatusKey maps it to
                            // the Good sentence.
                            mainCol.Item().PaddingTop(5).Background(GetStatusBackground(report.HealthSummary?.Status))
                                .Padding(10).Column(sumCol =>
                                {
                                    string statusKey = GetStatusKey(report.HealthSummary?.Status);
                                    sumCol.Item().Text(L[statusKey]).FontSize(12).FontColor(Colors.Grey.Darken3);
                                });

                            // The section is drawn only when the raw text is non-empty. The text
                            // is flattened and wrapped in quotes, so a multi-line description
                            // prints as one quoted paragraph.
                            if (report.UserDescription != null && !string.IsNullOrEmpty(report.UserDescription.RawText))
                            {
                                mainCol.Item().PaddingTop(15).Text(L["UserDescription"]).FontSize(14).Bold();
                                mainCol.Item().PaddingTop(5).Background(Colors.Grey.Lighten4).Border(1).BorderColor(Colors.Grey.Lighten2)
                                    .Padding(10)
                                    .Text($"\"{FlattenLineBreaks(report.UserDescription.RawText)}\"").FontSize(11).Italic();
                            }

                            if (report.MatchAnalysis != null)
                            {
                                mainCol.Item().PaddingTop(15).Text(L["MatchAnalysis"]).FontSize(14).Bold();
                                // Arabic uses SummaryText. Other languages prefer SummaryTextEn,
                                // then SummaryText, then the localized NoAnalysis label, so a
                                // German or Japanese report can show English analysis text.
                                string summaryText = isArabic
                                    ? report.MatchAnalysis.SummaryText ?? L["NoAnalysis"]
                                    : report.MatchAnalysis.SummaryTextEn ?? report.MatchAnalysis.SummaryText ?? L["NoAnalysis"];
                                mainCol.Item().PaddingTop(5).Padding(10).Background(Colors.Grey.Lighten4)
                                    .Text(FlattenLineBreaks(summaryText)).FontSize(10);
                            }

                            if (report.DetectedIssues != null && report.DetectedIssues.Any())
                            {
                                mainCol.Item().PaddingTop(15).Text(L["DetectedIssues"]).FontSize(14).Bold();
                                // At most the first five issues are listed, while the Issues card
                                // above still counts all of them.
                                foreach (var issue in report.DetectedIssues.Take(5))
                                {
                                    mainCol.Item().PaddingTop(5).Background(Colors.Grey.Lighten5)
                                        .Border(1).BorderColor(Colors.Grey.Lighten3)
                                        .Padding(8).Column(issueCol =>
                                        {
                                            // الترجمة من النموذج
                                            ProblemTranslation? t = isArabic
                                                ? issue.Translation
                                                : issue.TranslationEn ?? issue.Translation;
                                            // When neither model translation gives values, the
                                            // title falls back to the ProblemId and the
                                            // description to empty.
                                            string issueTitle = t?.Title ?? issue.ProblemId;
                                            string issueDesc = t?.Description ?? "";

                                            // الترجمة من الجدول التقليدي تتقدم عند دعم اللغة
                                            if (ProblemTranslations.HasLanguage(lang))
                                            {
                                                // When ProblemTranslations supports lang, its title
                                                // and description replace the model values one field
                                                // at a time. A null from the table keeps what the
                                                // model gave.
                                                issueTitle = ProblemTranslations.GetTitle(issue.ProblemId, lang) ?? issueTitle;
                                                issueDesc = ProblemTranslations.GetDescription(issue.ProblemId, lang) ?? issueDesc;
                                            }

                                            issueCol.Item().Row(issueRow =>
                                            {
                                                issueRow.RelativeItem(1).Text(FlattenLineBreaks(issueTitle)).FontSize(11).Bold();
                                                // The severity badge is a fixed 60-point box whose
                                                // color follows GetSeverityColor and whose label is
                                                // the enum name passed through TranslateSeverity.
                                                issueRow.ConstantItem(60).AlignRight().AlignCenter()
                                                    .Background(GetSeverityColor(issue.Severity)).Padding(3)
                                                    .Text(TranslateSeverity(issue.Severity.ToString(), lang))
                                                    .FontSize(8).FontColor(Colors.White);
                                            });
                                            issueCol.Item().PaddingTop(3).Text(FlattenLineBreaks(issueDesc)).FontSize(9).FontColor(Colors.Grey.Darken1);
                                        });
                                }
                            }

                            // ===== System Checks =====
                            mainCol.Item().PaddingTop(15);
                            // The section is drawn only when at least one check exists, and its
                            // summary line only when there is a Summary.
                            if (report.SystemDiagnostics?.Checks?.Any() == true)
                            {
                                // The heading and everything after it appear only inside this
                                // branch, but the 15-point spacer before it is added even when
                                // there are no checks.
                                mainCol.Item().Text(L["SystemDiagnostics"]).FontSize(14).Bold();
                                if (report.SystemDiagnostics.Summary != null)
                                    mainCol.Item().PaddingTop(3).Text(
                                        $"{L["SystemChecksResult"]}: {report.SystemDiagnostics.Summary.PassedCount} ✓ | " +
                                        $"{report.SystemDiagnostics.Summary.WarningCount} ⚠ | " +
                                        $"{report.SystemDiagnostics.Summary.FailedCount} ✗")
                                        .FontSize(9).FontColor(Colors.Grey.Darken1);

                                // Skipped and Error checks are left out of the list. The summary
                                // line above counts from Summary instead, so the listed rows need
                                // not add up to its numbers.
                                foreach (var chk in report.SystemDiagnostics.Checks.Where(c =>
                                    c.Status != CheckStatus.Skipped && c.Status != CheckStatus.Error))
                                {
                                    // Passed, and any status not named here, gets green. Info gets
                                    // light blue on the grey background that all non-failed,
                                    // non-warning rows share.
                                    var statusColor = chk.Status switch
                                    {
                                        CheckStatus.Failed => Colors.Red.Medium,
                                        CheckStatus.Warning => Colors.Orange.Medium,
                                        CheckStatus.Info => Colors.Blue.Lighten2,
                                        _ => Colors.Green.Medium
                                    };
                                    var bgColor = chk.Status switch
                                    {
                                        CheckStatus.Failed => Colors.Red.Lighten5,
                                        CheckStatus.Warning => Colors.Orange.Lighten5,
                                        _ => Colors.Grey.Lighten5
                                    };
                                    // The symbols match those in the summary line, with a question
                                    // mark for any status not listed.
                                    string statusSymbol = chk.Status switch
                                    {
                                        CheckStatus.Passed => "✓",
                                        CheckStatus.Warning => "⚠",
                                        CheckStatus.Failed => "✗",
                                        CheckStatus.Info => "ℹ",
                                        _ => "?"
                                    };

                                    // ===== دالة الترجمة للكيان نفسه =====
                                    string chkName = FlattenLineBreaks(GetLocalizedCheckName(chk, lang, isArabic));
                                    // Name, message and fix use the same lookup order. Arabic
                                    // takes the plain field, English takes the En field, and other
                                    // codes use the CheckTranslations table before the fields.
                                    // Flattening also turns a null result into an empty string,
                                    // which the IsNullOrEmpty tests below depend on.
                                    string chkMsg = FlattenLineBreaks(GetLocalizedCheckMessage(chk, lang, isArabic));
                                    string chkFix = FlattenLineBreaks(GetLocalizedCheckFix(chk, lang, isArabic));

                                    mainCol.Item().PaddingTop(4)
                                        .BorderLeft(3).BorderColor(statusColor).Background(bgColor).Padding(8)
                                        .Column(chkCol =>
                                        {
                                            chkCol.Item().Row(chkRow =>
                                            {
                                                chkRow.ConstantItem(20).Text(statusSymbol).FontSize(12);
                                                // Each row shows the check Id in front of its
                                                // localized name, for example "X: name", in bold.
                                                chkRow.RelativeItem(1).Text($"{chk.Id}: {chkName}").FontSize(10).Bold();
                                                // The badge appears only for severities whose enum
                                                // value is greater than Medium, so checks at or
                                                // below Medium show none.
                                                if (chk.Severity > CheckSeverity.Medium)
                                                {
                                                    chkRow.ConstantItem(55).AlignRight().AlignCenter()
                                                        .Background(GetCheckSeverityColor(chk.Severity)).Padding(2)
                                                        .Text(TranslateSeverity(chk.Severity.ToString(), lang))
                                                        .FontSize(7).FontColor(Colors.White);
                                                }
                                            });
                                            if (!string.IsNullOrEmpty(chkMsg))
                                                chkCol.Item().PaddingTop(2).Text(chkMsg).FontSize(9).FontColor(Colors.Grey.Darken2);
                                            // A fix suggestion is hidden for passed checks, even
                                            // when one exists.
                                            if (!string.IsNullOrEmpty(chkFix) && chk.Status != CheckStatus.Passed)
                                                chkCol.Item().PaddingTop(2).Text($"→ {chkFix}").FontSize(8).FontColor(Colors.Blue.Darken2);
                                            // The auto-fix note depends only on AutoFixId being
                                            // non-empty, not on the check's status.
                                            if (!string.IsNullOrEmpty(chk.AutoFixId))
                                                chkCol.Item().PaddingTop(1).Text($"🔧 {L["AutoFixAvailable"]}").FontSize(8).FontColor(Colors.Green.Darken2);
                                        });
                                }
                                // This closing spacer lies inside the branch. With the spacer
                                // before the section, the checks get 30 points of gap before the
                                // actions, while an absent section leaves only 15.
                                mainCol.Item().PaddingTop(15);
                            }

                            // ===== Recommended Actions =====
                            mainCol.Item().Text(L["RequiredActions"]).FontSize(14).Bold();

                            // The RequiredActions heading above is always drawn, even when both
                            // action lists are null or empty.
                            if (report.ImmediateActions != null && report.ImmediateActions.Any())
                            {
                                mainCol.Item().PaddingTop(5).Background(Colors.Red.Lighten5).Padding(10)
                                    .Column(actCol =>
                                    {
                                        actCol.Item().Text("[!] " + L["Immediately"]).FontSize(11).Bold().FontColor(Colors.Red.Darken2);
                                        // Only the first three actions of each list are shown. The
                                        // preventive block below follows the same rule.
                                        foreach (var action in report.ImmediateActions.Take(3))
                                        {
                                            // The Arabic Title and the TitleEn are both passed, so
                                            // the helper can choose or translate from either one.
                                            string title = GetLocalizedActionTitle(action.Title, action.TitleEn, lang, isArabic);
                                            actCol.Item().PaddingTop(3).Text($"- {FlattenLineBreaks(title)}").FontSize(10);
                                        }
                                    });
                            }

                            if (report.PreventiveActions != null && report.PreventiveActions.Any())
                            {
                                mainCol.Item().PaddingTop(5).Background(Colors.Yellow.Lighten5).Padding(10)
                                    .Column(actCol =>
                                    {
                                        actCol.Item().Text("[i] " + L["Later"]).FontSize(11).Bold().FontColor(Colors.Orange.Darken2);
                                        foreach (var action in report.PreventiveActions.Take(3))
                                        {
                                            string title = GetLocalizedActionTitle(action.Title, action.TitleEn, lang, isArabic);
                                            actCol.Item().PaddingTop(3).Text($"- {FlattenLineBreaks(title)}").FontSize(10);
                                        }
                                    });
                            }

                            // The confidence section appears only when Confidence is set. The
                            // score prints with a percent sign and the translated level in
                            // parentheses, for example 80% (High).
                            if (report.Confidence != null)
                            {
                                mainCol.Item().PaddingTop(15).Text(L["Confidence"]).FontSize(14).Bold();
                                // Level strings other than the four known names pass through
                                // unchanged.
                                string levelText = TranslateLevel(report.Confidence.Level, lang);
                                mainCol.Item().PaddingTop(5).AlignCenter()
                                    .Text($"{report.Confidence.Score}% ({levelText})")
                                    .FontSize(18).Bold().FontColor(Colors.Green.Darken1);
                            }

                            // The disclaimer is always the last block of the content column,
                            // whatever sections came before it.
                            mainCol.Item().PaddingTop(20).Background(Colors.Grey.Lighten4).Padding(10)
                                .Column(disCol =>
                                {
                                    disCol.Item().Text("[*] " + L["Disclaimer"]).FontSize(10).Bold();
                                    disCol.Item().PaddingTop(3).Text(FlattenLineBreaks(L["DisclaimerText"])).FontSize(8).FontColor(Colors.Grey.Darken1);
                                });
                        });

                        // ===== Footer =====
                        page.Footer().AlignCenter().Text(t =>
                        {
                            // The footer renders as the fixed text followed by current page over
                            // total pages. QuestPDF fills in both numbers per page during
                            // rendering.
                            t.Span("CAD Health Monitor v1.0 | Monitor. Diagnose. Protect. | ").FontSize(8).FontColor(Colors.Grey.Medium);
                            t.CurrentPageNumber().FontSize(8);
                            t.Span(" / ").FontSize(8);
                            t.TotalPages().FontSize(8);
                        });
                    });
                });

                // The document is laid out and rendered here. Layout exceptions surface from this
                // call and reach the catch below.
                byte[] result = document.GeneratePdf();
                Logger.Info($"PDF generated: {result.Length} bytes");
                Logger.EndOperation("Generate PDF Report", true);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to generate PDF", ex);
                Logger.EndOperation("Generate PDF Report", false);
                // A bare throw keeps the original stack trace for the caller after the failure has
                // been logged.
                throw;
            }
        }

        /// <summary>
        /// A non-empty override is written into report.Language and into the static
        /// AppLanguage.Current before generation, so the caller's report object keeps the new
        /// language afterwards. Errors from generating or from File.WriteAllBytes propagate to the
        /// caller, and an existing file at filePath is overwritten.
        /// </summary>
        public void SavePdfReport(DiagnosticReport report, string filePath, string? languageOverride = null)
        {
            if (!string.IsNullOrEmpty(languageOverride))
            {
                report.Language = languageOverride;
                CADHealthMonitor.Core.Models.AppLanguage.Current = languageOverride;
            }

            byte[] pdfBytes = GeneratePdfReport(report);
            File.WriteAllBytes(filePath, pdfBytes);
            Logger.Info($"PDF saved to: {filePath} (lang={report.Language})");
        }

        // ==================== Logo ====================
        private byte[]? LoadLogoBytes()
        {
            // Four file paths are tried in order, then the entry assembly's embedded resources,
            // and the first match is returned. Any exception is logged and turned into null, so a
            // logo problem does not stop the report.
            try
            {
                // The last path depends on the current working directory, so whether it is found
                // can differ between launches of the same program.
                string[] logoLocations = new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"),
                    Path.Combine(AppContext.BaseDirectory, "logo.png"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png"),
                    Path.Combine(Directory.GetCurrentDirectory(), "Assets", "logo.png")
                };

                foreach (var path in logoLocations)
                {
                    // The first existing file wins, and the remaining paths and the resources are
                    // not checked.
                    if (File.Exists(path))
                    {
                        Logger.Info("Logo loaded from: " + path);
                        return File.ReadAllBytes(path);
                    }
                }

                // GetEntryAssembly can return null, for example when managed code is entered from
                // unmanaged code. In that case only the file paths are tried.
                var assembly = Assembly.GetEntryAssembly();
                if (assembly != null)
                {
                    // The first resource name ending in logo.png, compared ignoring case, is
                    // taken. With several such resources, the order returned by
                    // GetManifestResourceNames decides which one is used.
                    var resourceName = assembly.GetManifestResourceNames()
                        .FirstOrDefault(r => r.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));

                    if (resourceName != null)
                    {
                        using var stream = assembly.GetManifestResourceStream(resourceName);
                        if (stream != null)
                        {
                            // The resource stream is copied into a MemoryStream to get a byte
                            // array. Both streams are disposed by their using declarations when
                            // the method returns.
                            using var ms = new MemoryStream();
                            stream.CopyTo(ms);
                            Logger.Info("Logo loaded from embedded resource: " + resourceName);
                            return ms.ToArray();
                        }
                    }
                }

                Logger.Warning("Logo file not found in any location");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load logo", ex);
                return null;
            }
        }

        // ==================== Translation Helpers ====================

        private string TranslateLevel(string level, string lang)
        {
            // Only ar, de, es and ja have entries. English or any other code, and any level other
            // than the four names, returns the input unchanged. The match is case-sensitive, so
            // "high" stays "high".
            return level switch
            {
                "Excellent" when lang == "ar" => "ممتاز",
                "Excellent" when lang == "de" => "Ausgezeichnet",
                "Excellent" when lang == "es" => "Excelente",
                "Excellent" when lang == "ja" => "優秀",
                "High" when lang == "ar" => "عالي",
                "High" when lang == "de" => "Hoch",
                "High" when lang == "es" => "Alto",
                "High" when lang == "ja" => "高",
                "Medium" when lang == "ar" => "متوسط",
                "Medium" when lang == "de" => "Mittel",
                "Medium" when lang == "es" => "Medio",
                "Medium" when lang == "ja" => "中",
                "Low" when lang == "ar" => "منخفض",
                "Low" when lang == "de" => "Niedrig",
                "Low" when lang == "es" => "Bajo",
                "Low" when lang == "ja" => "低",
                _ => level
            };
        }

        /// <summary>
        /// The input is an enum member's ToString in both call sites. Issue and check severities
        /// share this table, and member names outside these four print unchanged in every language.
        /// </summary>
        private string TranslateSeverity(string severity, string lang)
        {
            return severity switch
            {
                "Critical" when lang == "ar" => "حرج",
                "Critical" when lang == "de" => "Kritisch",
                "Critical" when lang == "es" => "Crítico",
                "Critical" when lang == "ja" => "重大",
                "High" when lang == "ar" => "عالي",
                "High" when lang == "de" => "Hoch",
                "High" when lang == "es" => "Alto",
                "High" when lang == "ja" => "高",
                "Medium" when lang == "ar" => "متوسط",
                "Medium" when lang == "de" => "Mittel",
                "Medium" when lang == "es" => "Medio",
                "Medium" when lang == "ja" => "中",
                "Low" when lang == "ar" => "منخفض",
                "Low" when lang == "de" => "Niedrig",
                "Low" when lang == "es" => "Bajo",
                "Low" when lang == "ja" => "低",
                _ => severity
            };
        }

        // ==================== دوال الترجمة للكيان ====================

        /// <summary>
        /// يجلب الاسم المترجم للفحص
        /// </summary>
        private string GetLocalizedCheckName(SystemCheck chk, string lang, bool isArabic)
        {
            // Arabic returns Name with no fallback, and English prefers NameEn. Other codes try
            // CheckTranslations by Id, then NameEn, then Name. For example, a German report with
            // no table entry and no NameEn shows the same Name that Arabic uses.
            if (isArabic) return chk.Name;
            if (lang == "en") return chk.NameEn ?? chk.Name;
            return CheckTranslations.GetName(chk.Id, lang) ?? chk.NameEn ?? chk.Name;
        }

        /// <summary>
        /// يجلب الرسالة المترجمة للفحص
        /// </summary>
        private string GetLocalizedCheckMessage(SystemCheck chk, string lang, bool isArabic)
        {
            if (isArabic) return chk.Message;
            if (lang == "en") return chk.MessageEn ?? chk.Message;
            // Unlike the name lookup, the message lookup passes the whole check to the table
            // instead of only its Id.
            return CheckTranslations.GetMessage(chk, lang) ?? chk.MessageEn ?? chk.Message;
        }

        /// <summary>
        /// يجلب اقتراح الحل المترجم للفحص
        /// </summary>
        private string GetLocalizedCheckFix(SystemCheck chk, string lang, bool isArabic)
        {
            if (isArabic) return chk.FixSuggestion;
            if (lang == "en") return chk.FixSuggestionEn ?? chk.FixSuggestion;
            // The fix uses the same fallback order as the message, and the layout hides it for
            // passed checks anyway.
            return CheckTranslations.GetFix(chk, lang) ?? chk.FixSuggestionEn ?? chk.FixSuggestion;
        }

        /// <summary>
        /// يجلب عنوان الإجراء المترجم
        /// </summary>
        private string GetLocalizedActionTitle(string arTitle, string enTitle, string lang, bool isArabic)
        {
            // Arabic returns arTitle directly. Other languages use ProblemTranslations when it
            // supports lang and returns non-null, and AppLanguage.TranslateAction decides every
            // remaining case, English included.
            if (isArabic) return arTitle;

            if (ProblemTranslations.HasLanguage(lang))
            {
                string? translated = ProblemTranslations.TranslateAction(arTitle, enTitle, lang);
                if (translated != null) return translated;
            }

            return CADHealthMonitor.Core.Models.AppLanguage.TranslateAction(arTitle, enTitle);
        }

        /// <summary>
        /// A new dictionary is built on each call. All five branches carry the same keys, which the
        /// layout reads with the throwing indexer, so a key added to the layout must be added to
        /// every branch. Any unlisted code, en included, gets English.
        /// </summary>
        private Dictionary<string, string> GetTranslations(string lang)
        {
            return lang switch
            {
                "ar" => new Dictionary<string, string>
                {
                    ["Subtitle"] = "تقرير التشخيص",
                    ["ReportId"] = "رقم التقرير",
                    ["Date"] = "التاريخ",
                    ["Product"] = "المنتج",
                    ["HealthScore"] = "نقاط الصحة",
                    ["MatchScore"] = "نسبة التطابق",
                    ["Issues"] = "المشاكل",
                    ["SystemChecks"] = "فحص النظام",
                    ["SystemDiagnostics"] = "فحوصات بيئة النظام",
                    ["SystemChecksResult"] = "نتائج الفحص",
                    ["AutoFixAvailable"] = "إصلاح تلقائي متاح",
                    ["ExecutiveSummary"] = "الملخص التنفيذي",
                    ["UserDescription"] = "وصف المستخدم",
                    ["MatchAnalysis"] = "تحليل التطابق",
                    ["NoAnalysis"] = "لا يوجد تحليل",
                    ["DetectedIssues"] = "المشاكل المكتشفة",
                    ["RequiredActions"] = "الإجراءات المطلوبة",
                    ["Immediately"] = "فوراً",
                    ["Later"] = "لاحقاً",
                    ["Confidence"] = "مستوى الثقة",
                    ["Disclaimer"] = "إخلاء المسؤولية",
                    ["DisclaimerText"] = "هذا التقرير استرشادي ولا يغني عن استشارة الدعم الفني المتخصص.",
                    ["StatusExcellent"] = "النظام في حالة ممتازة ومستقر",
                    ["StatusGood"] = "النظام في حالة جيدة",
                    ["StatusWarning"] = "النظام يظهر بعض التحذيرات",
                    ["StatusCritical"] = "النظام به مشاكل حرجة",
                    ["StatusEmergency"] = "النظام في حالة طوارئ"
                },
                "de" => new Dictionary<string, string>
                {
                    ["Subtitle"] = "Diagnosebericht",
                    ["ReportId"] = "Berichts-ID",
                    ["Date"] = "Datum",
                    ["Product"] = "Produkt",
                    ["HealthScore"] = "Gesundheit",
                    ["MatchScore"] = "Übereinstimmung",
                    ["Issues"] = "Probleme",
                    ["SystemChecks"] = "Systemprüfung",
                    ["SystemDiagnostics"] = "Systemumgebungsdiagnose",
                    ["SystemChecksResult"] = "Prüfergebnisse",
                    ["AutoFixAvailable"] = "Automatische Reparatur verfügbar",
                    ["ExecutiveSummary"] = "Zusammenfassung",
                    ["UserDescription"] = "Benutzerbeschreibung",
                    ["MatchAnalysis"] = "Übereinstimmungsanalyse",
                    ["NoAnalysis"] = "Keine Analyse",
                    ["DetectedIssues"] = "Erkannte Probleme",
                    ["RequiredActions"] = "Erforderliche Maßnahmen",
                    ["Immediately"] = "Sofort",
                    ["Later"] = "Später",
                    ["Confidence"] = "Konfidenz",
                    ["Disclaimer"] = "Haftungsausschluss",
                    ["DisclaimerText"] = "Dieser Bericht ist beratend und ersetzt nicht den technischen Support.",
                    ["StatusExcellent"] = "System ist in ausgezeichnetem Zustand",
                    ["StatusGood"] = "System ist in gutem Zustand",
                    ["StatusWarning"] = "System zeigt Warnungen",
                    ["StatusCritical"] = "System hat kritische Probleme",
                    ["StatusEmergency"] = "System im Notfallzustand"
                },
                "es" => new Dictionary<string, string>
                {
                    ["Subtitle"] = "Informe de Diagnóstico",
                    ["ReportId"] = "ID del Informe",
                    ["Date"] = "Fecha",
                    ["Product"] = "Producto",
                    ["HealthScore"] = "Salud",
                    ["MatchScore"] = "Coincidencia",
                    ["Issues"] = "Problemas",
                    ["SystemChecks"] = "Comprobaciones",
                    ["SystemDiagnostics"] = "Diagnóstico del Entorno del Sistema",
                    ["SystemChecksResult"] = "Resultados",
                    ["AutoFixAvailable"] = "Reparación automática disponible",
                    ["ExecutiveSummary"] = "Resumen",
                    ["UserDescription"] = "Descripción del Usuario",
                    ["MatchAnalysis"] = "Análisis de Coincidencia",
                    ["NoAnalysis"] = "Sin análisis",
                    ["DetectedIssues"] = "Problemas Detectados",
                    ["RequiredActions"] = "Acciones Requeridas",
                    ["Immediately"] = "Inmediatamente",
                    ["Later"] = "Más tarde",
                    ["Confidence"] = "Confianza",
                    ["Disclaimer"] = "Descargo",
                    ["DisclaimerText"] = "Este informe es orientativo y no reemplaza el soporte técnico.",
                    ["StatusExcellent"] = "Sistema en excelente condición",
                    ["StatusGood"] = "Sistema en buena condición",
                    ["StatusWarning"] = "Sistema muestra advertencias",
                    ["StatusCritical"] = "Sistema tiene problemas críticos",
                    ["StatusEmergency"] = "Sistema en emergencia"
                },
                "ja" => new Dictionary<string, string>
                {
                    ["Subtitle"] = "診断レポート",
                    ["ReportId"] = "レポートID",
                    ["Date"] = "日付",
                    ["Product"] = "製品",
                    ["HealthScore"] = "健康スコア",
                    ["MatchScore"] = "一致度",
                    ["Issues"] = "問題",
                    ["SystemChecks"] = "システム検査",
                    ["SystemDiagnostics"] = "システム環境診断",
                    ["SystemChecksResult"] = "検査結果",
                    ["AutoFixAvailable"] = "自動修復が利用可能",
                    ["ExecutiveSummary"] = "概要",
                    ["UserDescription"] = "ユーザーの説明",
                    ["MatchAnalysis"] = "一致分析",
                    ["NoAnalysis"] = "分析なし",
                    ["DetectedIssues"] = "検出された問題",
                    ["RequiredActions"] = "必要なアクション",
                    ["Immediately"] = "すぐに",
                    ["Later"] = "後で",
                    ["Confidence"] = "信頼度",
                    ["Disclaimer"] = "免責事項",
                    ["DisclaimerText"] = "このレポートは参考情報であり、テクニカルサポートの代わりにはなりません。",
                    ["StatusExcellent"] = "システムは優秀な状態です",
                    ["StatusGood"] = "システムは良好な状態です",
                    ["StatusWarning"] = "システムに警告があります",
                    ["StatusCritical"] = "システムに重大な問題があります",
                    ["StatusEmergency"] = "システムは緊急状態です"
                },
                _ => new Dictionary<string, string>
                {
                    ["Subtitle"] = "Diagnostic Report",
                    ["ReportId"] = "Report ID",
                    ["Date"] = "Date",
                    ["Product"] = "Product",
                    ["HealthScore"] = "Health Score",
                    ["MatchScore"] = "Match Score",
                    ["Issues"] = "Issues",
                    ["SystemChecks"] = "System Checks",
                    ["SystemDiagnostics"] = "System Environment Diagnostics",
                    ["SystemChecksResult"] = "Check Results",
                    ["AutoFixAvailable"] = "Auto-fix available",
                    ["ExecutiveSummary"] = "Executive Summary",
                    ["UserDescription"] = "User Description",
                    ["MatchAnalysis"] = "Match Analysis",
                    ["NoAnalysis"] = "No analysis",
                    ["DetectedIssues"] = "Detected Issues",
                    ["RequiredActions"] = "Required Actions",
                    ["Immediately"] = "Immediately",
                    ["Later"] = "Later",
                    ["Confidence"] = "Confidence",
                    ["Disclaimer"] = "Disclaimer",
                    ["DisclaimerText"] = "This report is advisory and does not replace technical support.",
                    ["StatusExcellent"] = "System is in excellent condition",
                    ["StatusGood"] = "System is in good condition",
                    ["StatusWarning"] = "System shows some warnings",
                    ["StatusCritical"] = "System has critical issues",
                    ["StatusEmergency"] = "System is in emergency state"
                }
            };
        }

        /// <summary>
        /// A null or unlisted status maps to the Good sentence. The five keys returned here must
        /// exist in every translation dictionary.
        /// </summary>
        private string GetStatusKey(HealthStatus? status) => status switch
        {
            HealthStatus.Excellent => "StatusExcellent",
            HealthStatus.Good => "StatusGood",
            HealthStatus.Warning => "StatusWarning",
            HealthStatus.Critical => "StatusCritical",
            HealthStatus.Emergency => "StatusEmergency",
            _ => "StatusGood"
        };

        /// <summary>
        /// This takes a non-null status; the caller substitutes Excellent for a missing summary.
        /// Unlisted values get grey.
        /// </summary>
        private string GetHealthColor(HealthStatus status) => status switch
        {
            HealthStatus.Excellent => Colors.Green.Darken1,
            HealthStatus.Good => Colors.Blue.Darken1,
            HealthStatus.Warning => Colors.Orange.Darken1,
            HealthStatus.Critical => Colors.Red.Darken1,
            HealthStatus.Emergency => Colors.Red.Darken3,
            _ => Colors.Grey.Darken1
        };

        /// <summary>
        /// Emergency uses a stronger red background than Critical. A null status falls through to
        /// grey.
        /// </summary>
        private string GetStatusBackground(HealthStatus? status) => status switch
        {
            HealthStatus.Excellent => Colors.Green.Lighten5,
            HealthStatus.Good => Colors.Blue.Lighten5,
            HealthStatus.Warning => Colors.Orange.Lighten5,
            HealthStatus.Critical => Colors.Red.Lighten5,
            HealthStatus.Emergency => Colors.Red.Lighten4,
            _ => Colors.Grey.Lighten4
        };

        /// <summary>
        /// Only High, Medium and Critical get colors; Low and any other severity are grey.
        /// </summary>
        private string GetSeverityColor(Severity severity) => severity switch
        {
            Severity.High => Colors.Orange.Darken1,
            Severity.Medium => Colors.Yellow.Darken2,
            Severity.Critical => Colors.Red.Darken1,
            _ => Colors.Grey.Darken1
        };

        /// <summary>
        /// Low maps to light blue, but the caller draws this badge only for severities above
        /// Medium, so the Low and Medium colors are not reached from the layout above.
        /// </summary>
        private string GetCheckSeverityColor(CheckSeverity severity) => severity switch
        {
            CheckSeverity.Critical => Colors.Red.Darken1,
            CheckSeverity.High => Colors.Orange.Darken1,
            CheckSeverity.Medium => Colors.Yellow.Darken2,
            CheckSeverity.Low => Colors.Blue.Lighten1,
            _ => Colors.Grey.Darken1
        };
    }
}
