/*
 * Turns a DiagnosticReport into a standalone HTML page, a plain-text report or indented JSON, and
 * can write any of these to disk. The HTML and text builders follow one flow. They pick a language
 * from the report, load that language's JSON file from the Data/Locales folder beside the
 * application (plus English as a fallback), and set AppLanguage.Current. They then append sections
 * to a StringBuilder in a fixed order. Most labels come from T, which reads the file's "ui"
 * object, or from GetStatusText, which reads its "status" object; a few labels are hard-coded per
 * language instead. Parsed locale roots are cached per language on the instance, and SaveReport
 * dispatches by format and writes the result as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Diagnostics;

namespace CADHealthMonitor.Core.Reports
{
    /// <summary>
    /// Generates diagnostic reports in HTML, Text, and JSON formats.
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>
        /// Parsed locale roots keyed by language code, such as "en". A language gets an entry only
        /// after its file was read and parsed; T checks for the key to decide whether to load it
        /// lazily.
        /// </summary>
        private Dictionary<string, JsonElement> _translations = null!;
        /// <summary>
        /// Folder holding the {lang}.json locale files. It may hold null despite its non-nullable
        /// type, because the constructor assigns GetDataPath's result with the null-forgiving
        /// operator, so LoadTranslations tests for null before building a path.
        /// </summary>
        private string _dataPath = null!;

        /// <summary>
        /// Resolves the locale folder once; the translations themselves are loaded on first use or
        /// by the report builders, not here.
        /// </summary>
        public ReportGenerator()
        {
            _dataPath = GetDataPath()!;
            _translations = new Dictionary<string, JsonElement>();
        }

        /// <summary>
        /// Returns the first candidate folder that exists, or null when none does. With the single
        /// candidate, Data/Locales under AppContext.BaseDirectory, the result is that folder or
        /// null.
        /// </summary>
        private string? GetDataPath()
        {
            var paths = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Data", "Locales"),
            };

            foreach (var path in paths)
            {
                if (Directory.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>
        /// Reads {lang}.json and stores its root under lang, replacing any earlier entry. A missing
        /// file, a read error or invalid JSON leaves the dictionary unchanged because the empty
        /// catch swallows the exception; callers then fall back to English or to the raw key.
        /// </summary>
        private void LoadTranslations(string lang)
        {
            if (_dataPath == null) return;
            var filePath = Path.Combine(_dataPath, $"{lang}.json");
            if (File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath);
                    using var doc = JsonDocument.Parse(json);
                    // Clone copies the root out of the JsonDocument, which the using declaration
                    // disposes at the end of the try block; storing RootElement itself would keep
                    // an element tied to a disposed document.
                    _translations[lang] = doc.RootElement.Clone();
                }
                catch { }
            }
        }

        /// <summary>
        /// Resolves a UI label by trying ui.{key} in lang, then ui.{key} in English, then returning
        /// the key itself. For example, T("issues", "de") with a German file lacking "issues" and
        /// an English file that has it returns the English text; with neither file present it
        /// returns "issues".
        /// </summary>
        private string T(string key, string lang)
        {
            // Lazy load only when the language has no entry. A language whose file is missing or
            // unparsable never gets an entry, so each call for it tries the file again.
            if (!_translations.ContainsKey(lang)) LoadTranslations(lang);

            // A cached language without ui.{key}, or without a "ui" object at all, also falls
            // through to the English lookup below.
            if (_translations.TryGetValue(lang, out var root))
            {
                if (root.TryGetProperty("ui", out var ui) && ui.TryGetProperty(key, out var val))
                {
                    // A JSON null yields null from GetString, which falls back to the key.
                    return val.GetString() ?? key;
                }
            }

            // The English pass is skipped when lang is already "en", since that lookup just
            // failed.
            if (lang != "en")
            {
                if (!_translations.ContainsKey("en")) LoadTranslations("en");

                if (_translations.TryGetValue("en", out var rootEn))
                {
                    if (rootEn.TryGetProperty("ui", out var uiEn) && uiEn.TryGetProperty(key, out var valEn))
                    {
                        return valEn.GetString() ?? key;
                    }
                }
            }

            return key;
        }

        /// <summary>
        /// Looks only in status.{key} of the requested language, with no English fallback and no
        /// lazy load, so it depends on the caller having loaded lang already. A miss returns the
        /// key unchanged, which the text report compares against to detect a missing entry.
        /// </summary>
        private string GetStatusText(string key, string lang)
        {
            if (_translations.TryGetValue(lang, out var root) &&
                root.TryGetProperty("status", out var status) &&
                status.TryGetProperty(key, out var val))
            {
                return val.GetString() ?? key;
            }
            return key;
        }

        #region HTML Report

        /// <summary>
        /// Builds one self-contained HTML page with inline CSS from GetStyles and the logo embedded
        /// as a base64 data URI. Sections are appended in order: header, four summary cards, score
        /// ring, conclusion, optional user text, match table, issues, optional system checks,
        /// actions, optional confidence, disclaimer and footer.
        /// </summary>
        public string GenerateHtmlReport(DiagnosticReport report)
        {
            // Arabic is the default when the report has no language, unlike the text report, which
            // defaults to English.
            var lang = report.Language ?? "ar";
            // Both files are reread on every call, refreshing their cache entries; T's lazy load
            // then only matters when these loads failed.
            LoadTranslations(lang);
            if (lang != "en") LoadTranslations("en");
            // Assigned before any Display* property of checks or actions is read further down, and
            // assigned again before the checks loop.
            AppLanguage.Current = lang;

            // Only "ar" is treated as right-to-left; every other code, including unknown ones,
            // gets ltr. borderSide feeds GetStyles so the accent borders sit on the reading-start
            // edge.
            var dir = lang == "ar" ? "rtl" : "ltr";
            var isRtl = lang == "ar";
            var borderSide = isRtl ? "right" : "left";

            // Null when no logo file is found or reading fails; the header then shows an emoji in
            // the same logo box.
            var logoBase64 = LoadLogoBase64();
            var logoHtml = !string.IsNullOrEmpty(logoBase64)
                ? $"<img src='data:image/png;base64,{logoBase64}' class='logo' alt='Logo'/>"
                : "<div class='logo'>🛡️</div>";

            var sb = new StringBuilder();

            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine($"<html lang='{lang}' dir='{dir}'>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset='UTF-8'>");
            sb.AppendLine($"<title>{T("title", lang)} - {report.ReportId}</title>");
            sb.AppendLine(GetStyles(isRtl, borderSide));
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class='container'>");

            // Header
            sb.AppendLine($@"<div class='header'>
                <div class='header-content'>
                    <div class='logo-section'>
                        {logoHtml}
                        <div>
                            <div class='app-name'>CAD Health Monitor</div>
                            <div class='app-subtitle'>{T("title", lang)}</div>
                            <div style='font-size:0.75em; color:#90caf9; font-style:italic; margin-top:3px;'>Monitor. Diagnose. Protect.</div>
                        </div>
                    </div>
                    <div class='report-icon'>📋</div>
                </div>
                <div class='meta'>{T("date", lang)}: {report.GeneratedAt:yyyy-MM-dd HH:mm} | {T("product", lang)}: {report.ProductInfo?.DisplayName ?? "N/A"}</div>
                <div class='report-id'>{T("reportId", lang)}: {report.ReportId}</div>
            </div>");

            // Executive Summary Cards
            var statColor = GetHealthColorClass(report.HealthSummary?.Status ?? HealthStatus.Excellent);
            // A null issue list counts as zero. Colour bands: 0 issues is success, 1 to 3 is
            // warning, 4 or more is critical; for example 3 gives "warning" and 4 gives
            // "critical".
            var issuesCount = report.DetectedIssues?.Count ?? 0;
            var issuesColor = issuesCount == 0 ? "success" : issuesCount > 3 ? "critical" : "warning";

            // The first three cards always appear, and the fourth is either the system-check card
            // or the log-count card below, so the grid always holds four cards, matching its four
            // columns in GetStyles. Missing health and match data show as 100 and 0%.
            sb.AppendLine($@"<div class='summary-grid'>
                <div class='summary-card {statColor}'><span class='icon'>✅</span>
                    <span class='value'>{report.HealthSummary?.HealthScore ?? 100}</span>
                    <span class='label'>{T("healthScore", lang)}</span></div>
                <div class='summary-card info'><span class='icon'>🔗</span>
                    <span class='value'>{report.MatchAnalysis?.MatchScore ?? 0}%</span>
                    <span class='label'>{T("matchScore", lang)}</span></div>
                <div class='summary-card {issuesColor}'><span class='icon'>⚠️</span>
                    <span class='value'>{issuesCount}</span>
                    <span class='label'>{T("issues", lang)}</span></div>");

            // --- System Checks Card ---
            if (report.SystemDiagnostics?.Summary != null)
            {
                var ds = report.SystemDiagnostics.Summary;
                // Failures outrank warnings: 1 failed with 5 warnings gives critical, 0 failed
                // with 2 warnings gives warning, and none of either gives success.
                var dsColor = ds.FailedCount > 0 ? "critical" : ds.WarningCount > 0 ? "warning" : "success";
                // This label comes from a fixed per-language chain rather than from the locale
                // files, so any language other than ar, de, es and ja shows the English text
                // whatever its JSON contains.
                var checksLabel = lang == "ar" ? "فحص النظام" : lang == "de" ? "Systemprüfung" : lang == "es" ? "Comprobaciones" : lang == "ja" ? "システム検査" : "System Checks";
                sb.AppendLine($@"<div class='summary-card {dsColor}'><span class='icon'>🖥️</span>
                    <span class='value'>{ds.PassedCount}/{ds.TotalChecks}</span>
                    <span class='label'>{checksLabel}</span></div>");
            }
            else
            {
                // Without a diagnostics summary, this slot shows the number of analyzed log files
                // instead.
                sb.AppendLine($@"<div class='summary-card info'><span class='icon'>📁</span>
                    <span class='value'>{report.LogFilesAnalyzed}</span>
                    <span class='label'>{T("logsAnalyzed", lang)}</span></div>");
            }
            sb.AppendLine("</div>");

            // Health Score
            var score = report.HealthSummary?.HealthScore ?? 100;
            // Picks the stroke and text colour for the ring from the score bands in GetScoreColor;
            // for example 65 selects the amber #fbbf24.
            var scoreColor = GetScoreColor(score);
            // 339 approximates the circumference of the r=54 ring (2π×54 ≈ 339.3), and the filled
            // arc is the score's share of it. For example, score 75 gives 254.25, printed as 254,
            // so the dash array "254 339" draws three quarters of the ring. Dividing by 100.0
            // keeps the fraction, whereas integer division would give 0 for any score below 100.
            // The -90 rotation in the markup starts the arc at the top.
            var scoreCirc = (score / 100.0) * 339;
            // A null status maps to "good" through GetStatusKey's default, while the card colour
            // above treats a null status as Excellent; both end up with success styling.
            var statusText = T(GetStatusKey(report.HealthSummary?.Status), lang);

            sb.AppendLine($@"<div class='section'>
                <div class='section-header'><span class='icon'>🏥</span><span>{T("systemHealth", lang)}</span></div>
                <div class='section-content'>
                    <div class='score-display'>
                        <div class='score-circle'>
                            <svg width='140' height='140' viewBox='0 0 140 140'>
                                <circle cx='70' cy='70' r='54' fill='none' stroke='#1e3a5f' stroke-width='14'/>
                                <circle cx='70' cy='70' r='54' fill='none' stroke='{scoreColor}' stroke-width='14'
                                        stroke-dasharray='{scoreCirc:F0} 339' stroke-linecap='round' transform='rotate(-90 70 70)'/>
                            </svg>
                            <div class='score-text'>
                                <div class='score-number' style='color:{scoreColor}'>{score}</div>
                                <div class='score-max'>/100</div>
                            </div>
                        </div>
                        <div class='score-status' style='color:{scoreColor}'>{statusText}</div>
                    </div>
                </div>
            </div>");

            // Short Conclusion
            var statusKey = "system" + GetStatusKey(report.HealthSummary?.Status).Substring(0, 1).ToUpper() + GetStatusKey(report.HealthSummary?.Status).Substring(1);
            // statusKey, built just above, capitalizes the status key and prefixes "system":
            // Warning gives "systemWarning" and a null status gives "systemGood". Unlike the text
            // report, a missing entry here is shown as that raw key.
            var localizedConclusion = GetStatusText(statusKey, lang);

            sb.AppendLine($@"<div class='section'>
                <div class='section-header'><span class='icon'>📋</span><span>{T("executiveSummary", lang)}</span></div>
                <div class='section-content'>
                    <div class='conclusion {statColor}'>{localizedConclusion}</div>
                </div>
            </div>");

            // User Description
            if (report.UserDescription != null && !string.IsNullOrWhiteSpace(report.UserDescription.RawText))
            {
                // The user's text is HTML-encoded. The doubled quote characters in the verbatim
                // string produce literal quotes around it.
                sb.AppendLine($@"<div class='section'>
                    <div class='section-header'><span class='icon'>📝</span><span>{T("userDescription", lang)}</span></div>
                    <div class='section-content'>
                        <div class='user-input'>""{WebUtility.HtmlEncode(report.UserDescription.RawText)}""</div>
                    </div>
                </div>");
            }

            // Match Analysis
            sb.AppendLine($@"<div class='section'>
                <div class='section-header'><span class='icon'>🔍</span><span>{T("matchAnalysis", lang)}</span></div>
                <div class='section-content'>");

            // The == true comparison sends a null analysis, a null list or an empty list to the
            // fallback paragraph.
            if (report.MatchAnalysis?.MatchItems?.Any() == true)
            {
                sb.AppendLine("<table class='match-table'>");
                sb.AppendLine($"<tr><th>{T("whatYouSaid", lang)}</th><th>{T("whatWeFound", lang)}</th><th>{T("inKnowledgeBase", lang)}</th><th>{T("match", lang)}</th></tr>");

                foreach (var item in report.MatchAnalysis.MatchItems)
                {
                    var icon = item.IsMatched ? "✅" : "❌";
                    var logEvidence = item.LogEvidence;
                    var kbMatch = item.KnowledgeBaseMatch;

                    // Empty values, and values equal to the fixed Arabic marker string, are
                    // replaced with the notFound label in the report's language.
                    if (logEvidence == "✗ لم يُعثر عليه" || string.IsNullOrEmpty(logEvidence)) logEvidence = T("notFound", lang);
                    if (kbMatch == "✗ لم يُعثر عليه" || string.IsNullOrEmpty(kbMatch)) kbMatch = T("notFound", lang);

                    // All three text cells are HTML-encoded; the icon is emitted as it is.
                    sb.AppendLine($"<tr><td>{WebUtility.HtmlEncode(item.UserPhrase)}</td><td>{WebUtility.HtmlEncode(logEvidence)}</td><td>{WebUtility.HtmlEncode(kbMatch)}</td><td>{icon}</td></tr>");
                }
                sb.AppendLine("</table>");
            }
            else
            {
                sb.AppendLine($"<p class='no-match'>{T("noTechnicalTerms", lang)}</p>");
            }

            // Closes the section-content and section divs opened for the match analysis.
            sb.AppendLine("</div></div>");

            // Detected Issues
            sb.AppendLine($@"<div class='section'>
                <div class='section-header'><span class='icon'>🔎</span><span>{T("detectedIssues", lang)}</span></div>
                <div class='section-content'>");

            if (report.DetectedIssues?.Any() == true)
            {
                // Only the first ten issues are rendered, in list order. The summary card above
                // still counts every issue.
                foreach (var issue in report.DetectedIssues.Take(10))
                {
                    // The lower-cased enum name selects the .severity CSS class. GetStyles colours
                    // only critical, high, medium and low; any other name gets the base badge
                    // style.
                    var severity = issue.Severity.ToString().ToLower();
                    // Without a translation, the title falls back to ProblemId and the description
                    // to empty text.
                    var issueTitle = issue.Translation?.Title ?? issue.ProblemId;
                    var issueDesc = issue.Translation?.Description ?? "";

                    // Every issue uses the failed style and the cross icon, whatever its severity.
                    sb.AppendLine($@"<div class='diagnostic-item failed'>
                        <div class='status-icon'>❌</div>
                        <div class='content'>
                            <div class='check-name'>{issueTitle}<span class='severity {severity}'>{issue.Severity}</span></div>
                            <div class='message'>{issueDesc}</div>
                            <div class='occurrence'>×{issue.OccurrenceCount}</div>
                        </div>
                    </div>");
                }
            }
            else
            {
                sb.AppendLine($"<div class='no-issues'>✅ {T("noIssues", lang)}</div>");
            }

            // Closes the issues section; the checks section below is emitted only when the report
            // has at least one check.
            sb.AppendLine("</div></div>");

            // --- System Diagnostics Checks Section ---
            if (report.SystemDiagnostics?.Checks?.Any() == true)
            {
                // A report with checks but no Summary shows the header without its counts.
                var ds = report.SystemDiagnostics.Summary;
                // Like the card label, this title comes from a fixed language chain instead of the
                // locale files.
                var checksTitle = lang == "ar" ? "فحوصات بيئة النظام" : lang == "de" ? "Systemumgebungsdiagnose" : lang == "es" ? "Diagnóstico del Entorno del Sistema" : lang == "ja" ? "システム環境診断" : "System Environment Diagnostics";

                // An auto margin on the reading-start side pushes the counts span to the far end
                // of the header. The span is left empty when Summary is null.
                sb.AppendLine($@"<div class='section'>
                    <div class='section-header'><span class='icon'>🖥️</span><span>{checksTitle}</span>
                        <span style='margin-{(lang == "ar" ? "right" : "left")}:auto; font-size:0.8em; opacity:0.8;'>
                            {(ds == null ? "" : $"✅ {ds.PassedCount} | ⚠️ {ds.WarningCount} | ❌ {ds.FailedCount}")}
                        </span>
                    </div>
                    <div class='section-content'>");

                // Set language for display resolution
                AppLanguage.Current = lang;

                // Skipped checks are left out of the list.
                foreach (var check in report.SystemDiagnostics.Checks.Where(c => c.Status != CheckStatus.Skipped))
                {
                    // Warnings and failures share the failed style with a red accent border;
                    // passed checks and any other non-skipped status get the passed style.
                    var checkStatus = check.Status == CheckStatus.Warning ? "failed" : check.Status == CheckStatus.Failed ? "failed" : "passed";
                    var message = check.DisplayMessage;
                    var displayName = check.DisplayName;
                    var fixSuggestion = check.DisplayFixSuggestion;

                    // A severity badge is added only for severities above None. Its class is the
                    // lower-cased enum name and its text is DisplaySeverity.
                    sb.AppendLine($@"<div class='diagnostic-item {checkStatus}'>
                        <div class='status-icon'>{check.StatusIcon}</div>
                        <div class='content'>
                            <div class='check-name'>{displayName}{(check.Severity > CheckSeverity.None ? $"<span class='severity {check.Severity.ToString().ToLower()}'>{check.DisplaySeverity}</span>" : "")}</div>
                            <div class='message'>{WebUtility.HtmlEncode(message)}</div>");

                    // Suggestions are hidden on passed checks; for warnings and failures they
                    // appear in amber.
                    if (!string.IsNullOrEmpty(fixSuggestion) && check.Status != CheckStatus.Passed)
                    {
                        sb.AppendLine($"<div class='occurrence' style='color:#fbbf24;'>💡 {fixSuggestion}</div>");
                    }

                    // Any non-empty AutoFixId adds the green auto-fix note; the id itself is not
                    // printed.
                    if (!string.IsNullOrEmpty(check.AutoFixId))
                    {
                        var autoFixLabel = lang == "ar" ? "إصلاح تلقائي متاح" : lang == "de" ? "Automatische Reparatur verfügbar" : lang == "es" ? "Reparación automática disponible" : lang == "ja" ? "自動修復が利用可能" : "Auto-fix available";
                        sb.AppendLine($"<div class='occurrence' style='color:#4ade80;'>🔧 {autoFixLabel}</div>");
                    }

                    // Closes the item's content div and its diagnostic-item div, both opened
                    // above.
                    sb.AppendLine("</div></div>");
                }

                sb.AppendLine("</div></div>"); // close section
            }

            // Actions
            sb.AppendLine($@"<div class='section'>
                <div class='section-header'><span class='icon'>⚡</span><span>{T("requiredActions", lang)}</span></div>
                <div class='section-content'>");

            // At most five immediate and five preventive actions are listed. When neither list has
            // items the section stays empty, unlike the text report, which prints a no-issues
            // line.
            if (report.ImmediateActions?.Any() == true)
            {
                sb.AppendLine($"<div class='actions-group immediate'><h4>🔴 {T("immediately", lang)}</h4><ul>");
                foreach (var action in report.ImmediateActions.Take(5))
                {
                    // The English title is added as a second line only for non-English reports
                    // whose display title differs from TitleEn, so the same English text never
                    // appears twice.
                    if (lang == "en" || action.DisplayTitle == action.TitleEn)
                        sb.AppendLine($"<li><strong>{action.DisplayTitle}</strong></li>");
                    else
                        sb.AppendLine($"<li><strong>{action.DisplayTitle}</strong><br/><small>{action.TitleEn}</small></li>");
                }
                sb.AppendLine("</ul></div>");
            }

            if (report.PreventiveActions?.Any() == true)
            {
                sb.AppendLine($"<div class='actions-group preventive'><h4>🟡 {T("later", lang)}</h4><ul>");
                foreach (var action in report.PreventiveActions.Take(5))
                {
                    if (lang == "en" || action.DisplayTitle == action.TitleEn)
                        sb.AppendLine($"<li>{action.DisplayTitle}</li>");
                    else
                        sb.AppendLine($"<li>{action.DisplayTitle}<br/><small>{action.TitleEn}</small></li>");
                }
                sb.AppendLine("</ul></div>");
            }

            // Closes the actions section, which is emitted even when there are no actions.
            sb.AppendLine("</div></div>");

            // Confidence
            if (report.Confidence != null)
            {
                // Score and Level are printed as they are, without a lookup in the locale files.
                sb.AppendLine($@"<div class='section'>
                    <div class='section-header'><span class='icon'>📈</span><span>{T("confidence", lang)}</span></div>
                    <div class='section-content confidence-section'>
                        <div class='confidence-score'>{report.Confidence.Score}% ({report.Confidence.Level})</div>
                    </div>
                </div>");
            }

            // Disclaimer
            sb.AppendLine($@"<div class='disclaimer'>
                <h4>⚠️ {T("disclaimer", lang)}</h4>
                <p>{T("disclaimerText1", lang)}</p>
                <p>• {T("disclaimerText2", lang)}</p>
                <p>• {T("disclaimerText3", lang)}</p>
            </div>");

            // Footer
            sb.AppendLine($@"<div class='footer'>
                <p>CAD Health Monitor v1.0 | شركة النموذج للبرمجيات</p>
                <p>Generated: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss}</p>
            </div>");

            // Closes the container div opened after the body tag, then the document.
            sb.AppendLine("</div></body></html>");

            return sb.ToString();
        }
        /// <summary>
        /// Returns the style block. Braces are doubled because the text is an interpolated verbatim
        /// string. Only borderSide and the isRtl choices vary, and they mirror table alignment,
        /// accent borders, badge margins and list indents for right-to-left pages.
        /// </summary>
        private string GetStyles(bool isRtl, string borderSide)
        {
            return $@"<style>
* {{ box-sizing: border-box; margin: 0; padding: 0; }}
body {{ font-family: 'Segoe UI', Tahoma, Arial, sans-serif; background: linear-gradient(135deg, #1a1a2e 0%, #16213e 100%); color: #e0e0e0; min-height: 100vh; padding: 20px; line-height: 1.6; }}
.container {{ max-width: 1000px; margin: 0 auto; }}
.header {{ background: linear-gradient(135deg, #2c3e50 0%, #1a252f 100%); border-radius: 12px; padding: 20px 25px; margin-bottom: 20px; text-align: center; box-shadow: 0 8px 30px rgba(44, 62, 80, 0.4); }}
.header-content {{ display: flex; justify-content: space-between; align-items: center; margin-bottom: 15px; }}
.logo-section {{ display: flex; align-items: center; gap: 15px; }}
.logo {{ font-size: 3em; width: 60px; height: 60px; object-fit: contain; border-radius: 10px; }}
.app-name {{ font-size: 1.5em; font-weight: bold; color: white; }}
.app-subtitle {{ font-size: 0.95em; color: #81d4fa; }}
.report-icon {{ font-size: 3em; }}
.meta {{ font-size: 0.85em; opacity: 0.8; color: #b0bec5; }}
.report-id {{ font-family: monospace; background: rgba(0,0,0,0.3); padding: 5px 15px; border-radius: 15px; display: inline-block; margin-top: 10px; font-size: 0.8em; color: #90caf9; }}
.summary-grid {{ display: grid; grid-template-columns: repeat(4, 1fr); gap: 12px; margin-bottom: 20px; }}
@media (max-width: 700px) {{ .summary-grid {{ grid-template-columns: repeat(2, 1fr); }} }}
.summary-card {{ background: #1e3a5f; border-radius: 10px; padding: 15px; display: flex; flex-direction: column; align-items: center; justify-content: center; gap: 5px; transition: transform 0.2s; }}
.summary-card:hover {{ transform: translateY(-3px); }}
.summary-card .icon {{ font-size: 1.5em; }}
.summary-card .value {{ font-size: 1.8em; font-weight: bold; }}
.summary-card .label {{ font-size: 0.75em; opacity: 0.8; }}
.summary-card.success {{ background: linear-gradient(135deg, #2e7d32 0%, #1b5e20 100%); }}
.summary-card.warning {{ background: linear-gradient(135deg, #ef6c00 0%, #e65100 100%); }}
.summary-card.critical {{ background: linear-gradient(135deg, #c62828 0%, #b71c1c 100%); }}
.summary-card.info {{ background: linear-gradient(135deg, #1565c0 0%, #0d47a1 100%); }}
.section {{ background: #16213e; border-radius: 12px; margin-bottom: 20px; overflow: hidden; border: 1px solid #1e3a5f; }}
.section-header {{ background: #1e3a5f; padding: 15px 20px; font-size: 1.1em; font-weight: bold; display: flex; align-items: center; gap: 10px; }}
.section-header .icon {{ font-size: 1.3em; }}
.section-content {{ padding: 20px; }}
.score-display {{ display: flex; flex-direction: column; align-items: center; gap: 15px; }}
.score-circle {{ position: relative; }}
.score-text {{ position: absolute; top: 50%; left: 50%; transform: translate(-50%, -50%); text-align: center; }}
.score-number {{ font-size: 2.5em; font-weight: bold; }}
.score-max {{ font-size: 0.9em; opacity: 0.7; }}
.score-status {{ font-size: 1.3em; font-weight: bold; }}
.conclusion {{ padding: 15px 20px; border-radius: 10px; font-size: 1.1em; text-align: center; }}
.conclusion.success {{ background: rgba(46, 125, 50, 0.3); color: #81c784; }}
.conclusion.warning {{ background: rgba(239, 108, 0, 0.3); color: #ffb74d; }}
.conclusion.critical {{ background: rgba(198, 40, 40, 0.3); color: #ef9a9a; }}
.user-input {{ background: #0f172a; padding: 15px 20px; border-radius: 10px; border-{borderSide}: 4px solid #6366F1; font-size: 1.05em; font-style: italic; }}
.match-table {{ width: 100%; border-collapse: collapse; margin-top: 10px; }}
.match-table th, .match-table td {{ padding: 12px 15px; text-align: {(isRtl ? "right" : "left")}; border-bottom: 1px solid #334155; }}
.match-table th {{ background: #0f172a; font-weight: 600; }}
.match-table tr:hover {{ background: rgba(255,255,255,0.05); }}
.no-match {{ text-align: center; padding: 20px; opacity: 0.7; }}
.diagnostic-item {{ background: #0f172a; border-radius: 10px; padding: 15px; margin-bottom: 10px; display: flex; align-items: flex-start; gap: 15px; }}
.diagnostic-item.passed {{ border-{borderSide}: 4px solid #4caf50; }}
.diagnostic-item.failed {{ border-{borderSide}: 4px solid #f44336; }}
.diagnostic-item .status-icon {{ font-size: 1.5em; min-width: 30px; text-align: center; }}
.diagnostic-item .content {{ flex: 1; }}
.diagnostic-item .check-name {{ font-weight: bold; font-size: 1.05em; margin-bottom: 5px; }}
.diagnostic-item .message {{ color: #b0b0b0; font-size: 0.9em; }}
.diagnostic-item .occurrence {{ font-size: 0.85em; color: #94a3b8; margin-top: 5px; }}
.severity {{ display: inline-block; padding: 2px 10px; border-radius: 12px; font-size: 0.75em; margin-{(isRtl ? "right" : "left")}: 10px; }}
.severity.critical {{ background: #ef4444; color: white; }}
.severity.high {{ background: #f59e0b; color: white; }}
.severity.medium {{ background: #eab308; color: #1e1e1e; }}
.severity.low {{ background: #3b82f6; color: white; }}
.no-issues {{ text-align: center; padding: 30px; color: #4ade80; font-size: 1.2em; }}
.actions-group {{ padding: 15px 20px; border-radius: 10px; margin-bottom: 12px; }}
.actions-group.immediate {{ background: rgba(239, 68, 68, 0.15); }}
.actions-group.preventive {{ background: rgba(234, 179, 8, 0.15); }}
.actions-group h4 {{ margin-bottom: 12px; }}
.actions-group ul {{ padding-{(isRtl ? "right" : "left")}: 20px; }}
.actions-group li {{ margin-bottom: 10px; }}
.actions-group small {{ opacity: 0.7; }}
.confidence-section {{ text-align: center; }}
.confidence-score {{ font-size: 2em; font-weight: bold; color: #4ade80; }}
.disclaimer {{ background: #0f172a; padding: 20px; border-radius: 10px; margin-bottom: 20px; border: 1px solid #334155; }}
.disclaimer h4 {{ margin-bottom: 10px; color: #fbbf24; }}
.disclaimer p {{ color: #94a3b8; font-size: 0.9em; margin: 5px 0; }}
.footer {{ text-align: center; color: #64748b; padding: 20px; font-size: 0.85em; }}
@media print {{ body {{ background: white; color: #1e1e1e; }} .section {{ box-shadow: none; border: 1px solid #e0e0e0; }} }}
</style>";
        }

        /// <summary>
        /// Maps a health status to the card and conclusion CSS class. Excellent and Good share
        /// success, Critical and Emergency share critical, and any other value falls back to
        /// success.
        /// </summary>
        private string GetHealthColorClass(HealthStatus status) => status switch
        {
            HealthStatus.Excellent => "success",
            HealthStatus.Good => "success",
            HealthStatus.Warning => "warning",
            HealthStatus.Critical => "critical",
            HealthStatus.Emergency => "critical",
            _ => "success"
        };
        /// <summary>
        /// Bands include their lower bound: exactly 90 is green and 89 is cyan, 70 is cyan and 69
        /// is amber, 50 is amber, 30 is orange and 29 is red.
        /// </summary>
        private string GetScoreColor(int score) => score >= 90 ? "#4ade80" : score >= 70 ? "#22d3ee" : score >= 50 ? "#fbbf24" : score >= 30 ? "#f97316" : "#ef4444";
        /// <summary>
        /// Gives the lower-case key used for T lookups and, after capitalization, for status
        /// lookups. Null and unlisted values become "good", so the result is never empty and the
        /// callers' Substring(0, 1) always has a character to take.
        /// </summary>
        private string GetStatusKey(HealthStatus? status) => status switch
        {
            HealthStatus.Excellent => "excellent",
            HealthStatus.Good => "good",
            HealthStatus.Warning => "warning",
            HealthStatus.Critical => "critical",
            HealthStatus.Emergency => "emergency",
            _ => "good"
        };

        #endregion
        #region Text Report

        /// <summary>
        /// Builds the plain-text variant in the same section order as the HTML page, adding check
        /// ids and a no-actions line; English is the default language here. Values are not encoded,
        /// since the output is not markup.
        /// </summary>
        public string GenerateTextReport(DiagnosticReport report)
        {
            var lang = report.Language ?? "en";
            LoadTranslations(lang);
            if (lang != "en") LoadTranslations("en");
            AppLanguage.Current = lang;

            var sb = new StringBuilder();
            var score = report.HealthSummary?.HealthScore ?? 100;
            // Computed once and reused for the score line and for the conclusion key below.
            var statusKey = GetStatusKey(report.HealthSummary?.Status);

            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine($"           AUTODESK HEALTH MONITOR - {T("title", lang)}");
            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine($"{T("reportId", lang)}: {report.ReportId}");
            sb.AppendLine($"{T("date", lang)}: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"{T("product", lang)}: {report.ProductInfo?.DisplayName}");
            sb.AppendLine($"{T("healthScore", lang)}: {score}/100 ({T(statusKey, lang)})");
            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine();

            var matchScore = report.MatchAnalysis?.MatchScore ?? 0;
            var issuesCount = report.DetectedIssues?.Count ?? 0;
            // Keeps everything on one summary line. The check count follows on its own line only
            // when a diagnostics summary exists, and there is no log-count alternative.
            sb.AppendLine($"  {T("healthScore", lang)}: {score}    |    {T("matchScore", lang)}: {matchScore}%    |    {T("issues", lang)}: {issuesCount}");
            if (report.SystemDiagnostics?.Summary != null)
            {
                var ds = report.SystemDiagnostics.Summary;
                var checksLabel = lang == "ar" ? "فحص النظام" : lang == "de" ? "Systemprüfung" : lang == "es" ? "Comprobaciones" : lang == "ja" ? "システム検査" : "System Checks";
                sb.AppendLine($"  {checksLabel}: {ds.PassedCount}/{ds.TotalChecks}");
            }
            sb.AppendLine();

            sb.AppendLine($"━━━ {T("executiveSummary", lang)} ━━━");

            string localizedConclusion;
            try
            {
                // For example, a Critical status builds "systemCritical".
                var sKey = "system" + statusKey.Substring(0, 1).ToUpper() + statusKey.Substring(1);
                localizedConclusion = GetStatusText(sKey, lang);
                // GetStatusText returns the key itself on a miss, so equality means no localized
                // entry. The report's own conclusion is used instead: ShortConclusionEn for
                // English reports and ShortConclusion otherwise, with empty text when that is
                // null.
                if (localizedConclusion == sKey)
                {
                    localizedConclusion = lang == "en" ? report.HealthSummary?.ShortConclusionEn ?? "" : report.HealthSummary?.ShortConclusion ?? "";
                }
            }
            catch { localizedConclusion = report.HealthSummary?.ShortConclusion ?? T(statusKey, lang); }

            sb.AppendLine($"  {localizedConclusion}");
            sb.AppendLine();

            if (report.UserDescription != null && !string.IsNullOrWhiteSpace(report.UserDescription.RawText))
            {
                sb.AppendLine($"━━━ {T("userDescription", lang)} ━━━");
                // Unlike the HTML report, the raw text is inserted without encoding.
                sb.AppendLine($"  \"{report.UserDescription.RawText}\"");
                sb.AppendLine();
            }

            sb.AppendLine($"━━━ {T("matchAnalysis", lang)} ━━━");
            if (report.MatchAnalysis?.MatchItems?.Any() == true)
            {
                foreach (var item in report.MatchAnalysis.MatchItems)
                {
                    var icon = item.IsMatched ? "✓" : "✗";
                    var logEvidence = item.LogEvidence;
                    var kbMatch = item.KnowledgeBaseMatch;

                    // Applies the same replacement of empty values and of the fixed Arabic marker
                    // as the HTML table.
                    if (string.IsNullOrEmpty(logEvidence) || logEvidence == "✗ لم يُعثر عليه") logEvidence = T("notFound", lang);
                    if (string.IsNullOrEmpty(kbMatch) || kbMatch == "✗ لم يُعثر عليه") kbMatch = T("notFound", lang);

                    sb.AppendLine($"  [{icon}] {item.UserPhrase}");
                    sb.AppendLine($"      {T("whatWeFound", lang)}: {logEvidence}");
                    sb.AppendLine($"      {T("inKnowledgeBase", lang)}: {kbMatch}");
                }
                // DisplaySummaryText is preferred, and SummaryText is used when it is null.
                sb.AppendLine($"  {report.MatchAnalysis.DisplaySummaryText ?? report.MatchAnalysis.SummaryText}");
            }
            else sb.AppendLine($"  {T("noTechnicalTerms", lang)}");

            sb.AppendLine();
            sb.AppendLine($"━━━ {T("detectedIssues", lang)} ━━━");
            if (report.DetectedIssues?.Any() == true)
            {
                // Uses the same ten-issue cap as the HTML report. A description gets its own line
                // only when it is non-empty.
                foreach (var issue in report.DetectedIssues.Take(10))
                {
                    var issueTitle = issue.Translation?.Title ?? issue.ProblemId;
                    var issueDesc = issue.Translation?.Description ?? "";
                    sb.AppendLine($"  ❌ [{issue.Severity}] {issueTitle} (×{issue.OccurrenceCount})");
                    if (!string.IsNullOrEmpty(issueDesc)) sb.AppendLine($"     {issueDesc}");
                }
            }
            else sb.AppendLine($"  ✅ {T("noIssues", lang)}");

            sb.AppendLine();

            // --- System Diagnostics Checks ---
            if (report.SystemDiagnostics?.Checks?.Any() == true)
            {
                var ds = report.SystemDiagnostics.Summary;
                var checksTitle = lang == "ar" ? "فحوصات بيئة النظام" : lang == "de" ? "Systemumgebungsdiagnose" : lang == "es" ? "Diagnóstico del Entorno del Sistema" : lang == "ja" ? "システム環境診断" : "System Environment Diagnostics";
                sb.AppendLine($"━━━ {checksTitle} ━━━");

                var checkResultsLabel = lang == "ar" ? "نتائج الفحص" : lang == "de" ? "Prüfergebnisse" : lang == "es" ? "Resultados" : lang == "ja" ? "チェック結果" : "Check Results";
                // The counts line needs Summary, but the check list below prints without it.
                if (ds != null)
                    sb.AppendLine($"  {checkResultsLabel}: {ds.PassedCount} ✓ | {ds.WarningCount} ⚠ | {ds.FailedCount} ✗");
                sb.AppendLine();

                foreach (var check in report.SystemDiagnostics.Checks.Where(c => c.Status != CheckStatus.Skipped))
                {
                    var icon = check.StatusIcon;
                    var displayName = check.DisplayName;
                    var displayMsg = check.DisplayMessage;
                    var fixSugg = check.DisplayFixSuggestion;
                    // The severity tag follows the same rule as the HTML badge: only severities
                    // above None are tagged.
                    var severityTag = check.Severity > CheckSeverity.None ? $" [{check.DisplaySeverity}]" : "";

                    // The check id precedes the name, which the HTML view does not show.
                    sb.AppendLine($"  {icon} {check.Id}: {displayName}{severityTag}");
                    sb.AppendLine($"    {displayMsg}");
                    // Suggestions are omitted for passed checks, as in the HTML view.
                    if (!string.IsNullOrEmpty(fixSugg) && check.Status != CheckStatus.Passed)
                    {
                        sb.AppendLine($"    → {fixSugg}");
                    }
                    sb.AppendLine();
                }
            }

            sb.AppendLine($"━━━ {T("requiredActions", lang)} ━━━");
            if (report.ImmediateActions?.Any() == true)
            {
                sb.AppendLine($"  🔴 {T("immediately", lang)}:");
                foreach (var action in report.ImmediateActions.Take(5))
                    sb.AppendLine($"    - {action.DisplayTitle ?? action.Title}");
                sb.AppendLine();
            }

            if (report.PreventiveActions?.Any() == true)
            {
                sb.AppendLine($"  🟡 {T("later", lang)}:");
                foreach (var action in report.PreventiveActions.Take(5))
                    sb.AppendLine($"    - {action.DisplayTitle ?? action.Title}");
                sb.AppendLine();
            }

            // Printed only when both action lists are null or empty, so the actions heading never
            // stands alone.
            if ((report.ImmediateActions == null || !report.ImmediateActions.Any()) &&
                (report.PreventiveActions == null || !report.PreventiveActions.Any()))
            {
                sb.AppendLine($"  ✅ {T("noIssues", lang)}");
                sb.AppendLine();
            }

            if (report.Confidence != null)
            {
                sb.AppendLine($"━━━ {T("confidence", lang)} ━━━");
                sb.AppendLine($"  {report.Confidence.Score}% ({report.Confidence.Level})");
                sb.AppendLine();
            }

            sb.AppendLine("───────────────────────────────────────────────────────────────");
            sb.AppendLine($"  {T("disclaimer", lang)}");
            sb.AppendLine($"  {T("disclaimerText1", lang)}");
            sb.AppendLine($"  • {T("disclaimerText2", lang)}");
            sb.AppendLine($"  • {T("disclaimerText3", lang)}");
            sb.AppendLine("───────────────────────────────────────────────────────────────");
            sb.AppendLine();
            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine($"  CAD Health Monitor v1.0 | Monitor. Diagnose. Protect.");
            sb.AppendLine($"  {report.GeneratedAt:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("═══════════════════════════════════════════════════════════════");

            return sb.ToString();
        }

        #endregion

        #region JSON & Save

        /// <summary>
        /// Serializes the whole report with default System.Text.Json settings apart from
        /// indentation. No language, translation or AppLanguage state is involved.
        /// </summary>
        public string GenerateJsonReport(DiagnosticReport report)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            return JsonSerializer.Serialize(report, options);
        }

        /// <summary>
        /// Builds the content in the requested format, with HTML for any unlisted value, then
        /// writes it with File.WriteAllText, which creates or overwrites the file. Encoding.UTF8
        /// writes a byte-order mark first. Exceptions from the write propagate to the caller.
        /// </summary>
        public void SaveReport(DiagnosticReport report, string filePath, ReportFormat format)
        {
            string content = format switch
            {
                ReportFormat.Html => GenerateHtmlReport(report),
                ReportFormat.Text => GenerateTextReport(report),
                ReportFormat.Json => GenerateJsonReport(report),
                _ => GenerateHtmlReport(report)
            };
            File.WriteAllText(filePath, content, Encoding.UTF8);
        }

        #endregion
        /// <summary>
        /// Tries the three candidate paths in order and returns the first existing file as base64.
        /// It returns null when none exists or when any check or read throws, and the HTML header
        /// then uses the emoji fallback.
        /// </summary>
        private string? LoadLogoBase64()
        {
            try
            {
                var paths = new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"),
                    Path.Combine(AppContext.BaseDirectory, "logo.png"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png")
                };

                foreach (var path in paths)
                {
                    if (File.Exists(path))
                    {
                        // The whole file is read into memory and encoded, so the page grows by
                        // about four thirds of the logo's size in bytes.
                        var bytes = File.ReadAllBytes(path);
                        return Convert.ToBase64String(bytes);
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
