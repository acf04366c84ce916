/*
 * A WPF view model that finds installed design products, runs a diagnostic analysis on the
 * selected one with progress and cancellation, shows the resulting report and exports it in five
 * formats, with all screen text in one of five languages. The constructor wires the engine's
 * progress event and builds the commands. InitializeAsync prepares the engine and then fills
 * Products. StartAnalysisAsync stores its result in CurrentReport, whose setter raises every
 * property derived from it and re-enables the export commands. Language changes flow through the
 * Language setter into the engine and UpdateAllTexts, while SwitchLanguage also pushes the report
 * to the view again. Dropped log files and demo mode reuse the same analysis path by redirecting a
 * product's LogPath or adding mock products to Products.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CADHealthMonitor.Core;
using CADHealthMonitor.Core.Detection;
using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.KnowledgeBase;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Reports;
using Microsoft.Win32;

namespace CADHealthMonitor.App.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged through SetProperty and OnPropertyChanged at the bottom of
    /// the class. Computed properties such as HasReport or IsRtl have no backing field, so each
    /// setter that changes their inputs raises them by name.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The engine is created once, and its language is kept in step with _language through the
        /// Language setter.
        /// </summary>
        private readonly DiagnosticEngine _engine;
        private readonly ProductDetector _detector;
        private readonly ReportGenerator _reportGenerator;
        private readonly PdfReportGenerator _pdfGenerator;
        private readonly ExcelReportGenerator _excelGenerator;
        /// <summary>
        /// Holds the source for the run in progress. StartAnalysisAsync replaces it on each run,
        /// and CancelAnalysis cancels whichever one was created last.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Holds the product list bound to the picker. RefreshProductsAsync clears it and refills
        /// it in place rather than replacing the instance.
        /// </summary>
        private ObservableCollection<InstalledProduct> _products;
        private InstalledProduct? _selectedProduct;
        private string? _userDescription;
        private DiagnosticReport? _currentReport;
        private bool _isAnalyzing;
        private int _progressPercent;
        private string _progressStatus = "";
        /// <summary>
        /// Starts as "ar" to match the language the engine is constructed with. Index 0 in
        /// _selectedLanguageIndex is the entry SwitchLanguage maps to "ar".
        /// </summary>
        private string _language = "ar";
        private int _selectedLanguageIndex;
        /// <summary>
        /// Set while SwitchLanguage runs and cleared later by a Background-priority dispatcher
        /// callback. While it is set, the SelectedProduct setter ignores null assignments.
        /// </summary>
        private bool _isSwitchingLanguage;

        // ═══ Dynamic UI Texts ═══
        private string _txtAppSubtitle = "", _txtSelectProduct = "", _txtRefresh = "";
        /// <summary>
        /// Backing fields for the Txt* properties. They start empty and are filled from
        /// GetTranslations by UpdateAllTexts before the constructor returns.
        /// </summary>
        private string _txtDescribeIssue = "", _txtDescribeHint = "";
        private string _txtTipsTitle = "", _txtTip1 = "", _txtTip2 = "", _txtTip3 = "";
        private string _txtStartAnalysis = "", _txtCancel = "";
        private string _txtHealthScore = "", _txtMatchScore = "", _txtIssuesFound = "";
        private string _txtSystemStatus = "", _txtMatchAnalysis = "", _txtDetectedIssues = "";
        private string _txtRequiredActions = "", _txtImmediately = "", _txtLater = "";
        private string _txtExportReport = "", _txtOpenLogFolder = "", _txtStatusMessage = "";
        private string _txtSystemChecks = "", _txtSystemDiagnostics = "", _txtAutoFixAvailable = "";
        /// <summary>
        /// Only ToggleDemoModeAsync changes this field, through IsDemoMode.
        /// </summary>
        private bool _isDemoMode;

        /// <summary>
        /// The order of work matters here. Logging is initialized before the first log call, the
        /// progress handler is attached before any analysis can run, and the texts are filled last,
        /// once every command object exists.
        /// </summary>
        public MainViewModel()
        {
            // Runs first so that the Info line below and every later StartOperation or Error call
            // have a logger to write to.
            Logger.Initialize();
            Logger.Info("MainViewModel initialized");

            _engine = new DiagnosticEngine("ar");
            _detector = new ProductDetector();
            _reportGenerator = new ReportGenerator();
            _pdfGenerator = new PdfReportGenerator();
            _excelGenerator = new ExcelReportGenerator();
            _products = new ObservableCollection<InstalledProduct>();

            // The engine may report progress from a worker thread, so OnProgressChanged marshals
            // the values onto the UI dispatcher.
            _engine.ProgressChanged += OnProgressChanged;

            RefreshProductsCommand = new RelayCommand(async () => await RefreshProductsAsync());
            // Start is gated by CanStartAnalysis, which needs a selected product and no run in
            // progress.
            StartAnalysisCommand = new RelayCommand(async () => await StartAnalysisAsync(), () => CanStartAnalysis);
            // Cancel is enabled only while a run is in progress. The IsAnalyzing setter re-raises
            // this command's CanExecute on every change.
            CancelAnalysisCommand = new RelayCommand(CancelAnalysis, () => IsAnalyzing);
            // All five export commands share the same predicate, a non-null CurrentReport. The
            // CurrentReport setter re-raises each of them when the report is set or cleared.
            ExportHtmlCommand = new RelayCommand(async () => await ExportReportAsync(ReportFormat.Html), () => CurrentReport != null);
            ExportTextCommand = new RelayCommand(async () => await ExportReportAsync(ReportFormat.Text), () => CurrentReport != null);
            ExportJsonCommand = new RelayCommand(async () => await ExportReportAsync(ReportFormat.Json), () => CurrentReport != null);
            ExportPdfCommand = new RelayCommand(async () => await ExportReportAsync(ReportFormat.Pdf), () => CurrentReport != null);
            ExportExcelCommand = new RelayCommand(async () => await ExportReportAsync(ReportFormat.Excel), () => CurrentReport != null);
            // The command parameter is the language code, for example "de", which goes straight to
            // SwitchLanguage.
            SwitchLanguageCommand = new RelayCommand<string>(SwitchLanguage);
            OpenLogFolderCommand = new RelayCommand(OpenLogFolder);
            ToggleDemoModeCommand = new RelayCommand(async () => await ToggleDemoModeAsync());

            // Fills every Txt* property with the strings for the default "ar" language and sets
            // SystemCheck.CurrentLanguage to match.
            UpdateAllTexts();
        }

        // ═══ Dynamic UI Text Properties ═══
        public string TxtAppSubtitle { get => _txtAppSubtitle; set => SetProperty(ref _txtAppSubtitle, value); }
        /// <summary>
        /// Each Txt* property raises PropertyChanged only when its new string differs, so
        /// reapplying the same language causes no binding updates.
        /// </summary>
        public string TxtSelectProduct { get => _txtSelectProduct; set => SetProperty(ref _txtSelectProduct, value); }
        public string TxtRefresh { get => _txtRefresh; set => SetProperty(ref _txtRefresh, value); }
        public string TxtDescribeIssue { get => _txtDescribeIssue; set => SetProperty(ref _txtDescribeIssue, value); }
        public string TxtDescribeHint { get => _txtDescribeHint; set => SetProperty(ref _txtDescribeHint, value); }
        public string TxtTipsTitle { get => _txtTipsTitle; set => SetProperty(ref _txtTipsTitle, value); }
        public string TxtTip1 { get => _txtTip1; set => SetProperty(ref _txtTip1, value); }
        public string TxtTip2 { get => _txtTip2; set => SetProperty(ref _txtTip2, value); }
        public string TxtTip3 { get => _txtTip3; set => SetProperty(ref _txtTip3, value); }
        public string TxtStartAnalysis { get => _txtStartAnalysis; set => SetProperty(ref _txtStartAnalysis, value); }
        public string TxtCancel { get => _txtCancel; set => SetProperty(ref _txtCancel, value); }
        public string TxtHealthScore { get => _txtHealthScore; set => SetProperty(ref _txtHealthScore, value); }
        public string TxtMatchScore { get => _txtMatchScore; set => SetProperty(ref _txtMatchScore, value); }
        public string TxtIssuesFound { get => _txtIssuesFound; set => SetProperty(ref _txtIssuesFound, value); }
        public string TxtSystemStatus { get => _txtSystemStatus; set => SetProperty(ref _txtSystemStatus, value); }
        public string TxtMatchAnalysis { get => _txtMatchAnalysis; set => SetProperty(ref _txtMatchAnalysis, value); }
        public string TxtDetectedIssues { get => _txtDetectedIssues; set => SetProperty(ref _txtDetectedIssues, value); }
        public string TxtRequiredActions { get => _txtRequiredActions; set => SetProperty(ref _txtRequiredActions, value); }
        public string TxtImmediately { get => _txtImmediately; set => SetProperty(ref _txtImmediately, value); }
        public string TxtLater { get => _txtLater; set => SetProperty(ref _txtLater, value); }
        public string TxtExportReport { get => _txtExportReport; set => SetProperty(ref _txtExportReport, value); }
        public string TxtOpenLogFolder { get => _txtOpenLogFolder; set => SetProperty(ref _txtOpenLogFolder, value); }
        public string TxtStatusMessage { get => _txtStatusMessage; set => SetProperty(ref _txtStatusMessage, value); }
        public string TxtSystemChecks { get => _txtSystemChecks; set => SetProperty(ref _txtSystemChecks, value); }
        public string TxtSystemDiagnostics { get => _txtSystemDiagnostics; set => SetProperty(ref _txtSystemDiagnostics, value); }
        public string TxtAutoFixAvailable { get => _txtAutoFixAvailable; set => SetProperty(ref _txtAutoFixAvailable, value); }

        /// <summary>
        /// Reloads every screen string from the table for _language. It is called from the
        /// constructor and from the Language setter when the value really changes.
        /// </summary>
        private void UpdateAllTexts()
        {
            // The dictionary indexer throws KeyNotFoundException for a missing key. All five
            // tables carry every key read below, so a new Txt* property needs its key added to
            // each table.
            var t = GetTranslations(_language);
            // Sets the static language used by SystemCheck before the check list is raised again
            // below.
            SystemCheck.CurrentLanguage = _language;

            TxtAppSubtitle = t["AppSubtitle"];
            TxtSelectProduct = t["SelectProduct"];
            TxtRefresh = t["Refresh"];
            TxtDescribeIssue = t["DescribeIssue"];
            TxtDescribeHint = t["DescribeHint"];
            TxtTipsTitle = t["TipsTitle"];
            TxtTip1 = t["Tip1"];
            TxtTip2 = t["Tip2"];
            TxtTip3 = t["Tip3"];
            TxtStartAnalysis = t["StartAnalysis"];
            TxtCancel = t["Cancel"];
            TxtHealthScore = t["HealthScore"];
            TxtMatchScore = t["MatchScore"];
            TxtIssuesFound = t["IssuesFound"];
            TxtSystemStatus = t["SystemStatus"];
            TxtMatchAnalysis = t["MatchAnalysis"];
            TxtDetectedIssues = t["DetectedIssues"];
            TxtRequiredActions = t["RequiredActions"];
            TxtImmediately = t["Immediately"];
            TxtLater = t["Later"];
            TxtExportReport = t["ExportReport"];
            TxtOpenLogFolder = t["OpenLogFolder"];
            TxtSystemChecks = t["SystemChecks"];
            TxtSystemDiagnostics = t["SystemDiagnostics"];
            TxtAutoFixAvailable = t["AutoFixAvailable"];

            // The status line depends on both the language and the report, so it is rebuilt here
            // as well as in the CurrentReport setter.
            UpdateStatusMessage();
            // Raised so the bound list is fetched again after SystemCheck.CurrentLanguage changes;
            // the getter returns a fresh collection on each read.
            OnPropertyChanged(nameof(VisibleSystemChecks));
        }

        /// <summary>
        /// Maps the report's health status to a localized sentence. With no report or no summary
        /// the line is blank. For example, a Warning status with _language "en" gives "System shows
        /// some warnings".
        /// </summary>
        private void UpdateStatusMessage()
        {
            if (CurrentReport?.HealthSummary == null)
            {
                TxtStatusMessage = "";
                return;
            }

            var t = GetTranslations(_language);

            // Any status value not listed here falls back to the "Good" sentence instead of
            // throwing.
            TxtStatusMessage = CurrentReport.HealthSummary.Status switch
            {
                HealthStatus.Excellent => t["StatusExcellent"],
                HealthStatus.Good => t["StatusGood"],
                HealthStatus.Warning => t["StatusWarning"],
                HealthStatus.Critical => t["StatusCritical"],
                HealthStatus.Emergency => t["StatusEmergency"],
                _ => t["StatusGood"]
            };
        }

        /// <summary>
        /// Builds a new dictionary on every call instead of caching one. Besides the Txt* keys,
        /// each table holds Status* keys for UpdateStatusMessage and Analyzing and Cancelled for
        /// StartAnalysisAsync. Any code other than the five listed gets the English table through
        /// the recursive call at the end, so "fr" returns the same strings as "en".
        /// </summary>
        private Dictionary<string, string> GetTranslations(string lang) => lang switch
        {
            "ar" => new Dictionary<string, string>
            {
                ["AppSubtitle"] = "تشخيص ذكي لبرامج التصميم",
                ["SelectProduct"] = "اختر المنتج", ["Refresh"] = "تحديث",
                ["DescribeIssue"] = "صف المشكلة (اختياري)",
                ["DescribeHint"] = "اشرح ما حدث بكلماتك لتحسين دقة التشخيص",
                ["TipsTitle"] = "نصائح لوصف أفضل:", ["Tip1"] = "متى تحدث المشكلة؟",
                ["Tip2"] = "ما الذي كنت تفعله؟", ["Tip3"] = "هل تتكرر أم مرة واحدة؟",
                ["StartAnalysis"] = "بدء التحليل", ["Cancel"] = "إلغاء",
                ["HealthScore"] = "نقاط الصحة", ["MatchScore"] = "نسبة التطابق",
                ["IssuesFound"] = "مشكلة مكتشفة", ["SystemStatus"] = "حالة النظام",
                ["MatchAnalysis"] = "تحليل التطابق", ["DetectedIssues"] = "المشاكل المكتشفة",
                ["RequiredActions"] = "الإجراءات المطلوبة", ["Immediately"] = "فوراً", ["Later"] = "لاحقاً",
                ["ExportReport"] = "تصدير التقرير", ["OpenLogFolder"] = "فتح مجلد اللوجات",
                ["SystemChecks"] = "فحص النظام", ["SystemDiagnostics"] = "فحوصات بيئة النظام",
                ["AutoFixAvailable"] = "🔧 إصلاح تلقائي متاح",
                ["StatusExcellent"] = "النظام في حالة ممتازة ومستقر",
                ["StatusGood"] = "النظام في حالة جيدة",
                ["StatusWarning"] = "النظام يظهر بعض التحذيرات",
                ["StatusCritical"] = "النظام به مشاكل حرجة",
                ["StatusEmergency"] = "النظام في حالة طوارئ",
                ["Analyzing"] = "جاري التحليل...", ["Cancelled"] = "تم الإلغاء"
            },
            "en" => new Dictionary<string, string>
            {
                ["AppSubtitle"] = "Smart Diagnostics for CAD Products",
                ["SelectProduct"] = "Select Product", ["Refresh"] = "Refresh",
                ["DescribeIssue"] = "Describe Issue (Optional)",
                ["DescribeHint"] = "Explain what happened to improve diagnosis accuracy",
                ["TipsTitle"] = "Tips for better description:", ["Tip1"] = "When does the issue occur?",
                ["Tip2"] = "What were you doing?", ["Tip3"] = "Does it repeat or just once?",
                ["StartAnalysis"] = "Start Analysis", ["Cancel"] = "Cancel",
                ["HealthScore"] = "Health Score", ["MatchScore"] = "Match Score",
                ["IssuesFound"] = "Issues Found", ["SystemStatus"] = "System Status",
                ["MatchAnalysis"] = "Match Analysis", ["DetectedIssues"] = "Detected Issues",
                ["RequiredActions"] = "Required Actions", ["Immediately"] = "Immediately", ["Later"] = "Later",
                ["ExportReport"] = "Export Report", ["OpenLogFolder"] = "Open Log Folder",
                ["SystemChecks"] = "System Checks", ["SystemDiagnostics"] = "System Environment Diagnostics",
                ["AutoFixAvailable"] = "🔧 Auto-fix available",
                ["StatusExcellent"] = "System is in excellent condition",
                ["StatusGood"] = "System is in good condition",
                ["StatusWarning"] = "System shows some warnings",
                ["StatusCritical"] = "System has critical issues",
                ["StatusEmergency"] = "System is in emergency state",
                ["Analyzing"] = "Analyzing...", ["Cancelled"] = "Cancelled"
            },
            "de" => new Dictionary<string, string>
            {
                ["AppSubtitle"] = "Intelligente Diagnose für CAD-Produkte",
                ["SelectProduct"] = "Produkt auswählen", ["Refresh"] = "Aktualisieren",
                ["DescribeIssue"] = "Problem beschreiben (Optional)",
                ["DescribeHint"] = "Erklären Sie, was passiert ist",
                ["TipsTitle"] = "Tipps für bessere Beschreibung:", ["Tip1"] = "Wann tritt das Problem auf?",
                ["Tip2"] = "Was haben Sie gemacht?", ["Tip3"] = "Wiederholt es sich?",
                ["StartAnalysis"] = "Analyse starten", ["Cancel"] = "Abbrechen",
                ["HealthScore"] = "Gesundheitspunktzahl", ["MatchScore"] = "Übereinstimmung",
                ["IssuesFound"] = "Gefundene Probleme", ["SystemStatus"] = "Systemstatus",
                ["MatchAnalysis"] = "Übereinstimmungsanalyse", ["DetectedIssues"] = "Erkannte Probleme",
                ["RequiredActions"] = "Erforderliche Maßnahmen", ["Immediately"] = "Sofort", ["Later"] = "Später",
                ["ExportReport"] = "Bericht exportieren", ["OpenLogFolder"] = "Log-Ordner öffnen",
                ["SystemChecks"] = "Systemprüfung", ["SystemDiagnostics"] = "Systemumgebungsdiagnose",
                ["AutoFixAvailable"] = "🔧 Automatische Reparatur verfügbar",
                ["StatusExcellent"] = "System ist in ausgezeichnetem Zustand",
                ["StatusGood"] = "System ist in gutem Zustand",
                ["StatusWarning"] = "System zeigt Warnungen",
                ["StatusCritical"] = "System hat kritische Probleme",
                ["StatusEmergency"] = "System im Notfallzustand",
                ["Analyzing"] = "Analysiere...", ["Cancelled"] = "Abgebrochen"
            },
            "es" => new Dictionary<string, string>
            {
                ["AppSubtitle"] = "Diagnóstico inteligente para productos CAD",
                ["SelectProduct"] = "Seleccionar Producto", ["Refresh"] = "Actualizar",
                ["DescribeIssue"] = "Describir Problema (Opcional)",
                ["DescribeHint"] = "Explique lo que sucedió",
                ["TipsTitle"] = "Consejos para mejor descripción:", ["Tip1"] = "¿Cuándo ocurre el problema?",
                ["Tip2"] = "¿Qué estaba haciendo?", ["Tip3"] = "¿Se repite?",
                ["StartAnalysis"] = "Iniciar Análisis", ["Cancel"] = "Cancelar",
                ["HealthScore"] = "Puntuación de Salud", ["MatchScore"] = "Coincidencia",
                ["IssuesFound"] = "Problemas Encontrados", ["SystemStatus"] = "Estado del Sistema",
                ["MatchAnalysis"] = "Análisis de Coincidencia", ["DetectedIssues"] = "Problemas Detectados",
                ["RequiredActions"] = "Acciones Requeridas", ["Immediately"] = "Inmediatamente", ["Later"] = "Más tarde",
                ["ExportReport"] = "Exportar Informe", ["OpenLogFolder"] = "Abrir Carpeta de Logs",
                ["SystemChecks"] = "Comprobaciones del Sistema",
                ["SystemDiagnostics"] = "Diagnóstico del Entorno",
                ["AutoFixAvailable"] = "🔧 Reparación automática disponible",
                ["StatusExcellent"] = "El sistema está en excelente condición",
                ["StatusGood"] = "El sistema está en buena condición",
                ["StatusWarning"] = "El sistema muestra advertencias",
                ["StatusCritical"] = "El sistema tiene problemas críticos",
                ["StatusEmergency"] = "Sistema en estado de emergencia",
                ["Analyzing"] = "Analizando...", ["Cancelled"] = "Cancelado"
            },
            "ja" => new Dictionary<string, string>
            {
                ["AppSubtitle"] = "CAD製品のスマート診断",
                ["SelectProduct"] = "製品を選択", ["Refresh"] = "更新",
                ["DescribeIssue"] = "問題を説明（任意）",
                ["DescribeHint"] = "何が起こったか説明してください",
                ["TipsTitle"] = "より良い説明のヒント：", ["Tip1"] = "問題はいつ発生しますか？",
                ["Tip2"] = "何をしていましたか？", ["Tip3"] = "繰り返しますか？",
                ["StartAnalysis"] = "分析開始", ["Cancel"] = "キャンセル",
                ["HealthScore"] = "健康スコア", ["MatchScore"] = "一致度",
                ["IssuesFound"] = "検出された問題", ["SystemStatus"] = "システム状態",
                ["MatchAnalysis"] = "一致分析", ["DetectedIssues"] = "検出された問題",
                ["RequiredActions"] = "必要なアクション", ["Immediately"] = "すぐに", ["Later"] = "後で",
                ["ExportReport"] = "レポートをエクスポート", ["OpenLogFolder"] = "ログフォルダを開く",
                ["SystemChecks"] = "システム検査", ["SystemDiagnostics"] = "システム環境診断",
                ["AutoFixAvailable"] = "🔧 自動修復が利用可能",
                ["StatusExcellent"] = "システムは優秀な状態です",
                ["StatusGood"] = "システムは良好な状態です",
                ["StatusWarning"] = "システムに警告があります",
                ["StatusCritical"] = "システムに重大な問題があります",
                ["StatusEmergency"] = "システムは緊急状態です",
                ["Analyzing"] = "分析中...", ["Cancelled"] = "キャンセルされました"
            },
            _ => GetTranslations("en")
        };

        // ═══ Properties ═══
        public ObservableCollection<InstalledProduct> Products
        {
            get => _products;
            set => SetProperty(ref _products, value);
        }

        /// <summary>
        /// Feeds CanStartAnalysis, so every accepted change also refreshes the Start command.
        /// </summary>
        public InstalledProduct? SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                // A null pushed from the view while SwitchLanguage is in progress is dropped, so
                // the current product stays selected when the screen re-renders for the new
                // language. Outside a switch, null is stored normally and disables Start.
                if (value == null && _isSwitchingLanguage)
                {
                    return;
                }
                SetProperty(ref _selectedProduct, value);
                // CanStartAnalysis has no backing field, so it must be raised by hand whenever one
                // of its inputs changes.
                OnPropertyChanged(nameof(CanStartAnalysis));
                (StartAnalysisCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public string? UserDescription
        {
            get => _userDescription;
            set => SetProperty(ref _userDescription, value);
        }

        /// <summary>
        /// Setting the report drives the whole results area. Every property computed from it is
        /// raised, the status sentence is rebuilt, and all five export commands re-check their
        /// CanExecute.
        /// </summary>
        public DiagnosticReport? CurrentReport
        {
            get => _currentReport;
            set
            {
                // SetProperty skips the PropertyChanged event for the same instance, but the
                // dependent notifications below still fire unconditionally.
                SetProperty(ref _currentReport, value);
                OnPropertyChanged(nameof(HasReport));
                OnPropertyChanged(nameof(HasSystemDiagnostics));
                OnPropertyChanged(nameof(TotalIssuesCount));
                OnPropertyChanged(nameof(SystemChecksText));
                OnPropertyChanged(nameof(VisibleSystemChecks));
                // Blanks the status line when the report is cleared, for example at the start of a
                // new analysis.
                UpdateStatusMessage();
                (ExportHtmlCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ExportTextCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ExportJsonCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ExportPdfCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ExportExcelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public bool HasReport => CurrentReport != null;
        /// <summary>
        /// The lifted comparison on int? is false when any link in the chain is null, so a missing
        /// diagnostics section counts as having no checks.
        /// </summary>
        public bool HasSystemDiagnostics => CurrentReport?.SystemDiagnostics?.Checks?.Count > 0;
        /// <summary>
        /// Adds engine-detected issues to the system checks that warned or failed. For example, 3
        /// detected issues, 2 warnings and 1 failure give 6. With no report, or with missing parts,
        /// each term counts as 0.
        /// </summary>
        public int TotalIssuesCount =>
            (CurrentReport?.DetectedIssues?.Count ?? 0) +
            (CurrentReport?.SystemDiagnostics?.Summary?.WarningCount ?? 0) +
            (CurrentReport?.SystemDiagnostics?.Summary?.FailedCount ?? 0);

        public string SystemChecksText
        {
            get
            {
                // Shows a dash until a report with a diagnostics summary exists.
                if (CurrentReport?.SystemDiagnostics?.Summary == null) return "—";
                var s = CurrentReport.SystemDiagnostics.Summary;
                // Reports passed checks out of the total, so 7 passed of 9 checks reads "7/9".
                return $"{s.PassedCount}/{s.TotalChecks}";
            }
        }

        /// <summary>
        /// Lists only the checks worth showing, which means any status other than Passed or
        /// Skipped.
        /// </summary>
        public ObservableCollection<SystemCheck> VisibleSystemChecks
        {
            get
            {
                var all = CurrentReport?.SystemDiagnostics?.Checks;
                // Returns an empty collection instead of null, so the bound list simply shows
                // nothing.
                if (all == null) return new ObservableCollection<SystemCheck>();

                var visible = all.Where(c =>
                    c.Status != CheckStatus.Passed &&
                    c.Status != CheckStatus.Skipped).ToList();

                // A new collection is built on every read, so the view gets a fresh snapshot each
                // time this property is raised. Changes made to the returned collection do not
                // reach the report.
                return new ObservableCollection<SystemCheck>(visible);
            }
        }

        /// <summary>
        /// True from the start of StartAnalysisAsync until its finally block. It gates Start and
        /// Cancel, and AnalyzeDroppedFilesAsync refuses to begin while it is set.
        /// </summary>
        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set
            {
                SetProperty(ref _isAnalyzing, value);
                (CancelAnalysisCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (StartAnalysisCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public int ProgressPercent
        {
            get => _progressPercent;
            set => SetProperty(ref _progressPercent, value);
        }

        public string ProgressStatus
        {
            get => _progressStatus;
            set => SetProperty(ref _progressStatus, value);
        }

        /// <summary>
        /// The engine and the screen texts change language only when the value actually differs,
        /// because SetProperty returns false for an equal string.
        /// </summary>
        public string Language
        {
            get => _language;
            set
            {
                if (SetProperty(ref _language, value))
                {
                    // The engine is switched before the texts are reloaded, so both use the new
                    // language from this point on.
                    _engine.SetLanguage(value);
                    UpdateAllTexts();
                }
            }
        }

        /// <summary>
        /// The StartAnalysis command's CanExecute is refreshed from SelectedProduct and IsAnalyzing.
        /// </summary>
        public bool CanStartAnalysis => SelectedProduct != null && !IsAnalyzing;

        /// <summary>
        /// Holds the position of the current language in the picker's order: ar, en, de, es, ja.
        /// SwitchLanguage keeps it in step with Language.
        /// </summary>
        public int SelectedLanguageIndex
        {
            get => _selectedLanguageIndex;
            set => SetProperty(ref _selectedLanguageIndex, value);
        }

        /// <summary>
        /// Only Arabic is laid out right-to-left. IsRtl is computed from Language, so
        /// SwitchLanguage raises it by name.
        /// </summary>
        public bool IsRtl => Language == "ar";

        /// <summary>
        /// Each command is created once in the constructor and never replaced, so these getters
        /// have no setters.
        /// </summary>
        public ICommand RefreshProductsCommand { get; }
        public ICommand StartAnalysisCommand { get; }
        public ICommand CancelAnalysisCommand { get; }
        public ICommand ExportHtmlCommand { get; }
        public ICommand ExportTextCommand { get; }
        public ICommand ExportJsonCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand SwitchLanguageCommand { get; }
        public ICommand OpenLogFolderCommand { get; }
        public ICommand ToggleDemoModeCommand { get; }

        /// <summary>
        /// DemoModeText depends on this flag and is raised only when the flag really changes.
        /// </summary>
        public bool IsDemoMode
        {
            get => _isDemoMode;
            set
            {
                if (SetProperty(ref _isDemoMode, value))
                {
                    OnPropertyChanged(nameof(DemoModeText));
                }
            }
        }

        /// <summary>
        /// The button label is fixed English text and is not taken from the translation tables.
        /// </summary>
        public string DemoModeText => IsDemoMode ? "🔴 Demo ON" : "🧪 Demo";

        // ═══ Methods ═══
        public async Task InitializeAsync()
        {
            // The engine is initialized before products are detected, so the engine is ready
            // before a product can be selected and analyzed.
            await _engine.InitializeAsync();
            await RefreshProductsAsync();
        }

        /// <summary>
        /// Re-detects installed products, replacing the current list. Detection runs on the thread
        /// pool so the UI stays responsive, and the await resumes on the caller's context before
        /// the collection is filled.
        /// </summary>
        public async Task RefreshProductsAsync()
        {
            Logger.StartOperation("Detect installed products");
            try
            {
                // The list is cleared before detection starts, so if detection throws, it stays
                // empty and the error is only logged.
                Products.Clear();
                var products = await Task.Run(() => _detector.DetectInstalledProducts());
                Logger.Info($"Found {products.Count} Autodesk products");

                foreach (var p in products)
                {
                    Logger.Info($"  - {p.DisplayName} at {p.InstallPath}");
                    Products.Add(p);
                }

                // An existing selection is kept. The first detected product is chosen only when
                // nothing is selected yet.
                if (Products.Count > 0 && SelectedProduct == null)
                    SelectedProduct = Products[0];

                Logger.EndOperation("Detect installed products", true);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to detect products", ex);
                Logger.EndOperation("Detect installed products", false);
            }
        }

        /// <summary>
        /// Runs one analysis of SelectedProduct using the current description. The previous report
        /// is cleared, progress is reset, and the new report is stored on success. Cancellation and
        /// errors end the run without a report, and IsAnalyzing is always reset in the finally
        /// block.
        /// </summary>
        public async Task StartAnalysisAsync()
        {
            if (SelectedProduct == null) return;

            // The table is read once, so the "Cancelled" text uses the language that was active
            // when the run started.
            var t = GetTranslations(_language);

            Logger.StartOperation($"Analysis for {SelectedProduct.DisplayName}");
            Logger.Info($"User description: {UserDescription ?? "(empty)"}");

            // Setting IsAnalyzing disables Start and enables Cancel before the await begins.
            IsAnalyzing = true;
            ProgressPercent = 0;
            ProgressStatus = t["Analyzing"];
            // Clearing the report hides the old results and disables all export commands for the
            // length of the run.
            CurrentReport = null;

            // A new source is created for each run, so CancelAnalysis targets only the run that is
            // in progress.
            _cts = new CancellationTokenSource();

            try
            {
                // The engine receives the user's text, which may be null, a window of 30 days
                // back, and the cancellation token.
                var report = await _engine.RunAnalysisAsync(
                    SelectedProduct,
                    UserDescription,
                    daysBack: 30,
                    _cts.Token);

                // Assigning through the property raises every dependent property and re-enables
                // export.
                CurrentReport = report;
                Logger.Info($"Analysis complete. Health Score: {report?.HealthSummary?.HealthScore ?? 0}");
                Logger.Info($"Issues found: {report?.DetectedIssues?.Count ?? 0}");
                Logger.EndOperation($"Analysis for {SelectedProduct.DisplayName}", true);
            }
            catch (OperationCanceledException)
            {
                Logger.Warning("Analysis cancelled by user");
                ProgressStatus = t["Cancelled"];
            }
            catch (Exception ex)
            {
                // Any other failure is logged and then shown in a message box, without rethrowing.
                Logger.Error("Analysis failed", ex);
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.EndOperation($"Analysis for {SelectedProduct.DisplayName}", false);
            }
            finally
            {
                // Runs on success, cancellation and error alike, so Start is always re-enabled.
                IsAnalyzing = false;
            }
        }

        public void CancelAnalysis()
        {
            // Does nothing if no run was ever started. Otherwise it signals the token that was
            // passed to the engine.
            _cts?.Cancel();
        }

        /// <summary>
        /// Asks the user for a target file and then writes the report with the generator that
        /// matches the format. PDF and Excel have their own generators, and HTML, Text and JSON
        /// share ReportGenerator. On success the file is opened with its associated program. If the
        /// dialog is dismissed, nothing is written.
        /// </summary>
        public async Task ExportReportAsync(ReportFormat format)
        {
            if (CurrentReport == null) return;

            Logger.StartOperation($"Export report as {format}");
            try
            {
                // Any format not listed falls back to the html extension.
                string fileExtension = format switch
                {
                    ReportFormat.Html => "html",
                    ReportFormat.Pdf => "pdf",
                    ReportFormat.Text => "txt",
                    ReportFormat.Json => "json",
                    ReportFormat.Excel => "xlsx",
                    _ => "html"
                };

                // Arabic is the default and gets no suffix. For report id "R1" and language "de",
                // the suggested name is "HealthReport_R1_de".
                var langSuffix = _language != "ar" ? $"_{_language}" : "";

                // The filter label uses the enum name, so Pdf gives "Pdf files (*.pdf)|*.pdf".
                var dialog = new SaveFileDialog
                {
                    FileName = $"HealthReport_{CurrentReport.ReportId}{langSuffix}",
                    DefaultExt = $".{fileExtension}",
                    Filter = $"{format} files (*.{fileExtension})|*.{fileExtension}"
                };

                if (dialog.ShowDialog() == true)
                {
                    Logger.Info($"Saving report to: {dialog.FileName}");

                    // The report and the app-wide language are set to the current UI language
                    // before any generator runs.
                    CurrentReport.Language = _language;
                    UpdateActionsLanguage(CurrentReport, _language);

                    if (format == ReportFormat.Pdf)
                    {
                        Logger.Info($"Generating PDF report in language: {_language}");
                        // The PDF generator is the only one given the language as an argument.
                        _pdfGenerator.SavePdfReport(CurrentReport, dialog.FileName, _language);
                    }
                    else if (format == ReportFormat.Excel)
                    {
                        Logger.Info($"Generating Excel report...");
                        _excelGenerator.SaveExcelReport(CurrentReport, dialog.FileName);
                    }
                    else
                    {
                        Logger.Info($"Generating {format} report...");
                        _reportGenerator.SaveReport(CurrentReport, dialog.FileName, format);
                    }

                    Logger.EndOperation($"Export report as {format}", true);
                    // UseShellExecute makes the shell open the saved file with whatever program is
                    // registered for its extension.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to export {format}", ex);
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.EndOperation($"Export report as {format}", false);
            }
        }

        /// <summary>
        /// Its only effect is to set the static AppLanguage.Current to lang. Both export and
        /// SwitchLanguage call it so that they share the same language setting.
        /// </summary>
        private void UpdateActionsLanguage(DiagnosticReport report, string lang)
        {
            AppLanguage.Current = lang;
        }

        /// <summary>
        /// Looks up a short action phrase or message key in a two-level table: language, then key.
        /// The table is rebuilt on each call.
        /// </summary>
        private string GetActionTranslation(string key, string lang)
        {
            var translations = new Dictionary<string, Dictionary<string, string>>
            {
                ["ar"] = new()
                {
                    // Core actions
                    ["Save a safe copy immediately"] = "احفظ نسخة آمنة فوراً",
                    ["Restart the application"] = "أعد تشغيل البرنامج",
                    ["Save your work every 30 minutes"] = "احفظ عملك كل 30 دقيقة",
                    ["Restart the application every 4 hours"] = "أعد تشغيل البرنامج كل 4 ساعات",
                    ["Adjust settings"] = "اضبط الإعدادات",
                    ["Audit model"] = "افحص النموذج",
                    ["Check autosave files"] = "تحقق من ملفات الحفظ التلقائي",
                    ["Check files"] = "تحقق من الملفات",
                    ["Check license"] = "تحقق من الترخيص",
                    ["Check network"] = "تحقق من الشبكة",
                    ["Check paths"] = "تحقق من المسارات",
                    ["Check permissions"] = "تحقق من الصلاحيات",
                    ["Check preferences"] = "تحقق من التفضيلات",
                    ["Check printer"] = "تحقق من الطابعة",
                    ["Check settings"] = "تحقق من الإعدادات",
                    ["Close applications"] = "أغلق التطبيقات",
                    ["Contact support"] = "اتصل بالدعم الفني",
                    ["Detach model"] = "افصل النموذج",
                    ["Open backup"] = "افتح النسخة الاحتياطية",
                    ["Optimize"] = "حسّن",
                    ["Optimize workflow"] = "حسّن سير العمل",
                    ["Rebuild"] = "أعد البناء",
                    ["Rebuild data"] = "أعد بناء البيانات",
                    ["Recreate central"] = "أعد إنشاء الملف المركزي",
                    ["Reduce model size"] = "قلّل حجم النموذج",
                    ["Reload XREFs"] = "أعد تحميل المراجع",
                    ["Reset"] = "أعد التعيين",
                    ["Reset profile"] = "أعد تعيين الملف الشخصي",
                    ["Reset settings"] = "أعد تعيين الإعدادات",
                    ["Restart"] = "أعد التشغيل",
                    ["Restart AutoCAD"] = "أعد تشغيل AutoCAD",
                    ["Restart Revit"] = "أعد تشغيل Revit",
                    ["Restart application"] = "أعد تشغيل التطبيق",
                    ["Restart spooler"] = "أعد تشغيل الـ Spooler",
                    ["Run as admin"] = "شغّل كمسؤول",
                    ["Save a safe copy"] = "احفظ نسخة آمنة",
                    ["Save elsewhere"] = "احفظ في مكان آخر",
                    ["Simplify"] = "بسّط",
                    ["Split drawing"] = "قسّم الرسم",
                    ["Update drivers"] = "حدّث التعريفات",
                    ["Use 2D mode"] = "استخدم وضع 2D",
                    ["Use LOD"] = "استخدم LOD",
                    ["Use RECOVER"] = "استخدم RECOVER",
                    ["Use backup"] = "استخدم النسخة الاحتياطية",
                    ["Regular maintenance"] = "صيانة دورية",
                    ["Keep updated"] = "حافظ على التحديث",
                    ["Regular saves"] = "حفظ دوري",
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
                    ["Keep files organized"] = "حافظ على تنظيم الملفات",
                    // Legacy keys
                    ["SaveCopyNow"] = "احفظ نسخة آمنة فوراً",
                    ["RestartApp"] = "أعد تشغيل البرنامج",
                    ["SaveWork"] = "احفظ عملك كل 30 دقيقة",
                    ["RestartPeriodically"] = "أعد تشغيل البرنامج كل 4 ساعات",
                    ["NoDescription"] = "لم يتم إدخال وصف للمشكلة",
                    ["NoTechTerms"] = "الوصف: \"{0}\" - لم يتضمن كلمات تقنية معروفة",
                    ["NotFound"] = "✗ لم يُعثر عليه",
                },
                ["en"] = new()
                {
                    ["SaveCopyNow"] = "Save a safe copy immediately",
                    ["RestartApp"] = "Restart the application",
                    ["SaveWork"] = "Save your work every 30 minutes",
                    ["RestartPeriodically"] = "Restart the application every 4 hours",
                    ["NoDescription"] = "No problem description was provided",
                    ["NoTechTerms"] = "Description: \"{0}\" - No known technical terms found",
                    ["NotFound"] = "✗ Not found",
                },
                ["de"] = new()
                {
                    ["Save a safe copy immediately"] = "Sichere Kopie sofort speichern",
                    ["Restart the application"] = "Anwendung neu starten",
                    ["Save your work every 30 minutes"] = "Arbeit alle 30 Minuten speichern",
                    ["Restart the application every 4 hours"] = "Anwendung alle 4 Stunden neu starten",
                    ["Check settings"] = "Einstellungen überprüfen",
                    ["Reset"] = "Zurücksetzen",
                    ["Restart"] = "Neu starten",
                    ["Check files"] = "Dateien überprüfen",
                    ["Check network"] = "Netzwerk überprüfen",
                    ["Update drivers"] = "Treiber aktualisieren",
                    ["Use backup"] = "Backup verwenden",
                    ["Contact support"] = "Support kontaktieren",
                    ["Regular maintenance"] = "Regelmäßige Wartung",
                    ["Keep updated"] = "Aktuell halten",
                    ["Regular saves"] = "Regelmäßig speichern",
                    ["Regular backups"] = "Regelmäßige Backups",
                    ["Check RAM"] = "RAM überprüfen",
                    ["Check hardware"] = "Hardware überprüfen",
                    ["Check disk space"] = "Speicherplatz prüfen",
                    ["Use autosave"] = "Automatisches Speichern verwenden",
                    ["Regular cleanup"] = "Regelmäßige Bereinigung",
                    ["Optimize settings"] = "Einstellungen optimieren",
                    ["Regular audits"] = "Regelmäßige Überprüfungen",
                    ["SaveCopyNow"] = "Sichere Kopie sofort speichern",
                    ["RestartApp"] = "Anwendung neu starten",
                    ["SaveWork"] = "Arbeit alle 30 Minuten speichern",
                    ["RestartPeriodically"] = "Anwendung alle 4 Stunden neu starten",
                    ["NoDescription"] = "Keine Problembeschreibung angegeben",
                    ["NoTechTerms"] = "Beschreibung: \"{0}\" - Keine technischen Begriffe gefunden",
                    ["NotFound"] = "✗ Nicht gefunden",
                },
                ["es"] = new()
                {
                    ["Save a safe copy immediately"] = "Guardar copia segura inmediatamente",
                    ["Restart the application"] = "Reiniciar la aplicación",
                    ["Save your work every 30 minutes"] = "Guardar trabajo cada 30 minutos",
                    ["Restart the application every 4 hours"] = "Reiniciar aplicación cada 4 horas",
                    ["Check settings"] = "Verificar configuración",
                    ["Reset"] = "Restablecer",
                    ["Restart"] = "Reiniciar",
                    ["Check files"] = "Verificar archivos",
                    ["Check network"] = "Verificar red",
                    ["Update drivers"] = "Actualizar controladores",
                    ["Use backup"] = "Usar copia de seguridad",
                    ["Contact support"] = "Contactar soporte",
                    ["Regular maintenance"] = "Mantenimiento regular",
                    ["Keep updated"] = "Mantener actualizado",
                    ["Regular saves"] = "Guardar regularmente",
                    ["Regular backups"] = "Copias de seguridad regulares",
                    ["Check RAM"] = "Verificar RAM",
                    ["Check hardware"] = "Verificar hardware",
                    ["Check disk space"] = "Verificar espacio en disco",
                    ["Use autosave"] = "Usar guardado automático",
                    ["Regular cleanup"] = "Limpieza regular",
                    ["Optimize settings"] = "Optimizar configuración",
                    ["Regular audits"] = "Auditorías regulares",
                    ["SaveCopyNow"] = "Guardar copia segura inmediatamente",
                    ["RestartApp"] = "Reiniciar la aplicacion",
                    ["SaveWork"] = "Guardar trabajo cada 30 minutos",
                    ["RestartPeriodically"] = "Reiniciar aplicacion cada 4 horas",
                    ["NoDescription"] = "No se proporciono descripcion del problema",
                    ["NoTechTerms"] = "Descripcion: \"{0}\" - No se encontraron terminos tecnicos",
                    ["NotFound"] = "✗ No encontrado",
                },
                ["ja"] = new()
                {
                    ["Save a safe copy immediately"] = "今すぐ安全なコピーを保存",
                    ["Restart the application"] = "アプリケーションを再起動",
                    ["Save your work every 30 minutes"] = "30分ごとに作業を保存",
                    ["Restart the application every 4 hours"] = "4時間ごとにアプリを再起動",
                    ["Check settings"] = "設定を確認",
                    ["Reset"] = "リセット",
                    ["Restart"] = "再起動",
                    ["Check files"] = "ファイルを確認",
                    ["Check network"] = "ネットワークを確認",
                    ["Update drivers"] = "ドライバを更新",
                    ["Use backup"] = "バックアップを使用",
                    ["Contact support"] = "サポートに連絡",
                    ["Regular maintenance"] = "定期メンテナンス",
                    ["Keep updated"] = "最新状態を維持",
                    ["Regular saves"] = "定期的に保存",
                    ["Regular backups"] = "定期バックアップ",
                    ["Check RAM"] = "RAMを確認",
                    ["Check hardware"] = "ハードウェアを確認",
                    ["Check disk space"] = "ディスク容量を確認",
                    ["Use autosave"] = "自動保存を使用",
                    ["Regular cleanup"] = "定期クリーンアップ",
                    ["Optimize settings"] = "設定を最適化",
                    ["Regular audits"] = "定期監査",
                    ["SaveCopyNow"] = "今すぐ安全なコピーを保存",
                    ["RestartApp"] = "アプリケーションを再起動",
                    ["SaveWork"] = "30分ごとに作業を保存",
                    ["RestartPeriodically"] = "4時間ごとにアプリを再起動",
                    ["NoDescription"] = "問題の説明が入力されていません",
                    ["NoTechTerms"] = "説明: \"{0}\" - 技術用語が見つかりませんでした",
                    ["NotFound"] = "✗ 見つかりません",
                }
            };

            // First choice is the entry for the requested language. For example, ("Check RAM",
            // "de") returns the German entry.
            if (translations.TryGetValue(lang, out var langDict) &&
                langDict.TryGetValue(key, out var value))
            {
                return value;
            }

            // If the language has no table or no entry for the key, the English table is tried.
            // For example, ("NotFound", "fr") returns "✗ Not found".
            if (translations["en"].TryGetValue(key, out var enValue))
            {
                return enValue;
            }

            // Last resort is the key itself. The English table holds only the short legacy keys,
            // so an English phrase such as "Restart" comes back unchanged. The NoTechTerms values
            // keep their {0} placeholder, which this method returns unfilled.
            return key;
        }

        /// <summary>
        /// Changes the UI language from the command and keeps the picker index, the report's
        /// language and the layout direction in step with it. The _isSwitchingLanguage flag covers
        /// the bindings that update as a result.
        /// </summary>
        public void SwitchLanguage(string lang)
        {
            _isSwitchingLanguage = true;
            // Goes through the Language setter, so the engine and all Txt* strings update only
            // when the code actually differs from the current one.
            Language = lang;
            SelectedLanguageIndex = lang switch
            {
                "ar" => 0,
                "en" => 1,
                "de" => 2,
                "es" => 3,
                "ja" => 4,
                _ => 0
            };

            // لو الداتا بتاعة التقرير موجودة، نحدث الـ Actions فوراً
            if (CurrentReport != null)
            {
                // نحدث لغة التقرير
                CurrentReport.Language = lang;

                // نحدث الـ Actions والنصوص بناءً على اللغة الجديدة
                UpdateActionsLanguage(CurrentReport, lang);

                // نجبر الواجهة تتحدث عشان تعرض الداتا الجديدة
                var temp = CurrentReport;
                // The field is set directly and the event is raised twice, first with null and
                // then with the same report. Bindings read null and then the report again, so they
                // rebuild even though the instance has not changed, which SetProperty alone would
                // not signal.
                _currentReport = null;
                OnPropertyChanged(nameof(CurrentReport));
                _currentReport = temp;
                OnPropertyChanged(nameof(CurrentReport));

                // نحدث حالة البروبيرتيز اللي في الواجهة
                OnPropertyChanged(nameof(HasReport));
                // These computed values are raised here because writing the field directly
                // bypasses the CurrentReport setter that normally raises them.
                OnPropertyChanged(nameof(HasSystemDiagnostics));
                OnPropertyChanged(nameof(TotalIssuesCount));
                OnPropertyChanged(nameof(SystemChecksText));
                OnPropertyChanged(nameof(VisibleSystemChecks));
            }

            // IsRtl is computed from Language, so it must be raised explicitly whenever the
            // language changes.
            OnPropertyChanged(nameof(IsRtl));

            // Background priority runs after the binding and render work queued by this switch, so
            // the guard in SelectedProduct stays active while the view refreshes.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _isSwitchingLanguage = false;
            }));

            Logger.Info($"Language changed to: {lang}");
        }

        /// <summary>
        /// Toggles mock products. Turning the mode on adds generated mocks to the existing list.
        /// Turning it off cleans up the mock data, clears the report and re-detects real products,
        /// and the clear inside that refresh removes the mocks from the list.
        /// </summary>
        private async Task ToggleDemoModeAsync()
        {
            if (IsDemoMode)
            {
                Core.Testing.MockDataGenerator.CleanUp();
                IsDemoMode = false;
                CurrentReport = null;
                Logger.Info("Demo Mode disabled");
                await RefreshProductsAsync();
            }
            else
            {
                Logger.Info("Demo Mode enabled — generating mock products");
                // Mocks are generated on the thread pool, and the loop below adds them on the
                // caller's context after the await.
                var mocks = await Task.Run(() => Core.Testing.MockDataGenerator.GenerateMockProducts());
                foreach (var mock in mocks)
                {
                    Logger.Info($"  [DEMO] {mock.DisplayName} at {mock.InstallPath}");
                    Products.Add(mock);
                }
                // The flag is set only after every mock has been added.
                IsDemoMode = true;
                Logger.Info($"Demo Mode: {mocks.Count} mock products added (total: {Products.Count})");
            }
        }

        /// <summary>
        /// Opens the log directory in the shell when it exists. Otherwise, and on any error, it
        /// does nothing visible to the user and only logs the failure.
        /// </summary>
        private void OpenLogFolder()
        {
            try
            {
                var logDir = Logger.GetLogDirectory();
                if (Directory.Exists(logDir))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = logDir,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open log folder", ex);
            }
        }

        /// <summary>
        /// Progress can be raised from a background thread, so the values are applied through
        /// Dispatcher.Invoke, which blocks the raising thread until the UI thread has updated them.
        /// When there is no current Application or dispatcher, the update is skipped.
        /// </summary>
        private void OnProgressChanged(object? sender, AnalysisProgressEventArgs e)
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                ProgressPercent = e.PercentComplete;
                // Only Arabic uses the engine's Status text. Every other language, including de,
                // es and ja, shows StatusEn.
                ProgressStatus = _language == "ar" ? e.Status : e.StatusEn;
            });
        }

        /// <summary>
        /// Analyze dropped files by detecting product from filenames
        /// </summary>
        public async Task AnalyzeDroppedFilesAsync(List<string> filePaths)
        {
            // Dropping files during a run is ignored instead of queued.
            if (IsAnalyzing) return;
            try
            {
                Logger.Info($"Analyzing {filePaths.Count} dropped files");

                // A product recognized from the file names takes priority over the current
                // selection, which is used only when no name matches.
                var detectedProduct = DetectProductFromFiles(filePaths);
                if (detectedProduct == null && SelectedProduct == null)
                {
                    MessageBox.Show(
                        "يرجى اختيار المنتج أولاً ثم إسقاط الملفات\nPlease select a product first, then drop the files",
                        "اختر المنتج",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var targetProduct = detectedProduct ?? SelectedProduct!;

                // A fixed folder under the temp path is deleted and recreated, so it holds only
                // this drop's files. Dropped files with the same name overwrite one another
                // because File.Copy is called with overwrite set.
                var tempDir = Path.Combine(Path.GetTempPath(), "AHM_DroppedLogs");
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                foreach (var file in filePaths)
                {
                    var destFile = Path.Combine(tempDir, Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                }

                // The analysis reads logs from the product's LogPath, so the path is pointed at
                // the temp copy for this run and restored afterwards.
                var originalLogPath = targetProduct.LogPath;
                targetProduct.LogPath = tempDir;
                // The product is selected so that StartAnalysisAsync, which reads only
                // SelectedProduct, analyzes it.
                SelectedProduct = targetProduct;

                await StartAnalysisAsync();

                targetProduct.LogPath = originalLogPath;
                // Cleanup errors are swallowed so that they cannot replace the outcome of the
                // analysis.
                try { Directory.Delete(tempDir, true); } catch { }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to analyze dropped files", ex);
                // Besides logging, failures are passed to the crash collector with a context label
                // before the user sees a bilingual error.
                Core.CrashReportCollector.CaptureCrashReport(ex, "AnalyzeDroppedFiles");
                MessageBox.Show(
                    "خطأ في تحليل الملفات:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handle knowledge base update file
        /// </summary>
        public void HandleKnowledgeBaseUpdate(string filePath)
        {
            // Installs a knowledge-base file and reports the result in a message box, whether it
            // succeeded or failed. Exceptions thrown by the updater are logged and shown as
            // errors.
            try
            {
                var updater = new KnowledgeBaseUpdater();
                var result = updater.InstallUpdate(filePath);
                // The next analysis uses the installed problems.
                if (result.Success) _ = _engine.InitializeAsync();

                MessageBox.Show(result.Message,
                    result.Success ? "تم التحديث" : "فشل التحديث",
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("KB update failed", ex);
                MessageBox.Show(
                    "فشل تحديث قاعدة المعرفة:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Scans the dropped files in order, and the first file whose lowercase name contains a
        /// known keyword decides the product. For the list "notes.txt", "civil_export.log", the
        /// first file matches nothing and the second gives Civil3D. If no name matches, the method
        /// returns null.
        /// </summary>
        private InstalledProduct? DetectProductFromFiles(List<string> filePaths)
        {
            foreach (var file in filePaths)
            {
                var fileName = Path.GetFileName(file).ToLowerInvariant();

                AutodeskProduct? product = null;
                // The checks run in order and the first match wins. For example, "acad_revit.log"
                // maps to AutoCAD. Names containing "journal" are treated as Revit.
                if (fileName.Contains("acad") || fileName.Contains("autocad"))
                    product = AutodeskProduct.AutoCAD;
                else if (fileName.Contains("revit") || fileName.Contains("journal"))
                    product = AutodeskProduct.Revit;
                else if (fileName.Contains("c3d") || fileName.Contains("civil"))
                    product = AutodeskProduct.Civil3D;
                else if (fileName.Contains("inventor"))
                    product = AutodeskProduct.Inventor;

                // A product built here exists only for this analysis. Its version is the literal
                // "Detected", and its LogPath is the folder of the file that matched.
                if (product.HasValue)
                {
                    return new InstalledProduct
                    {
                        Product = product.Value,
                        ProductName = product.Value.ToString(),
                        Version = "Detected",
                        LogPath = Path.GetDirectoryName(file)!
                    };
                }
            }

            return null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Computed properties are raised
        /// elsewhere by passing nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs under the type's
        /// default equality comparer. The return value tells setters such as Language and
        /// IsDemoMode whether to run their follow-up work. Strings compare by value, and reference
        /// types compare by reference unless Equals is overridden.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
