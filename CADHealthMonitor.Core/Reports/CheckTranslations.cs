/*
 * Turns diagnostic check results into German, Spanish or Japanese report text, keyed by each
 * check's Id string. GetName translates a check's title from its Id alone. GetMessage sends the
 * check to a per-check builder, which picks a sentence by Status (and, for SYS-001, Severity) and
 * fills it with values from the check's Details dictionary through D, using a fallback string when
 * a key is missing. GetFix picks advice by Id and Severity. The Id and language switches are exact
 * ordinal string matches, so "DE" or "de-DE" get null. The class keeps no state, so its methods
 * can be called in any order.
 */
using System.Collections.Generic;

namespace CADHealthMonitor.Core.Reports;

/// <summary>
/// Translations for system check messages, details, and fixes.
/// Covers all 14 checks in CADHealthMonitor.Core.Diagnostics.
/// Supports de (German), es (Spanish), ja (Japanese); other languages yield null.
/// </summary>
public static class CheckTranslations
{
    // ── Check Name Translations ─────────────────────────────────────────────

    public static string? GetName(string checkId, string lang)
    {
        // A two-level lookup: the outer switch picks the check by Id and the inner one picks the
        // language. For example, "SYS-001" with "ja" gives the Japanese title, while "sys-001" or
        // "ja-JP" reach a discard arm and return null. A null checkId or lang also matches only
        // the discard arms. The fourteen Ids here are the same ones dispatched in GetMessage and
        // GetFix.
        return checkId switch
        {
            "SYS-001" => lang switch
            {
                "de" => "Verfügbarer Arbeitsspeicher",
                "es" => "Verificación de RAM disponible",
                "ja" => "利用可能なRAMチェック",
                _    => null,
            },
            "SYS-002" => lang switch
            {
                "de" => "Festplattenspeicher",
                "es" => "Espacio en disco",
                "ja" => "ディスク容量チェック",
                _    => null,
            },
            "SYS-003" => lang switch
            {
                "de" => "DPI-Skalierung",
                "es" => "Escala DPI de pantalla",
                "ja" => "DPIスケーリングチェック",
                _    => null,
            },
            "SYS-004" => lang switch
            {
                "de" => "GPU TDR-Einstellungen",
                "es" => "Configuración GPU TDR",
                "ja" => "GPU TDR設定チェック",
                _    => null,
            },
            "SYS-005" => lang switch
            {
                "de" => ".NET Framework Version",
                "es" => "Versión de .NET Framework",
                "ja" => ".NET Frameworkバージョン",
                _    => null,
            },
            "SYS-006" => lang switch
            {
                "de" => "UAC-Stufe",
                "es" => "Nivel de UAC",
                "ja" => "UAC レベルチェック",
                _    => null,
            },
            "SYS-007" => lang switch
            {
                "de" => "Virenschutz",
                "es" => "Antivirus",
                "ja" => "ウイルス対策チェック",
                _    => null,
            },
            "SYS-008" => lang switch
            {
                "de" => "Ausstehende Windows-Updates",
                "es" => "Actualizaciones de Windows pendientes",
                "ja" => "保留中のWindows更新",
                _    => null,
            },
            "SYS-009" => lang switch
            {
                "de" => "Größe des Temp-Ordners",
                "es" => "Tamaño de carpeta temporal",
                "ja" => "一時フォルダサイズ",
                _    => null,
            },
            "SYS-010" => lang switch
            {
                "de" => "Auslagerungsdatei",
                "es" => "Archivo de paginación",
                "ja" => "ページファイルチェック",
                _    => null,
            },
            "SYS-011" => lang switch
            {
                "de" => "GPU-Treiber",
                "es" => "Controlador de GPU",
                "ja" => "GPUドライバーチェック",
                _    => null,
            },
            "SYS-012" => lang switch
            {
                "de" => "Systemlaufzeit",
                "es" => "Tiempo de actividad del sistema",
                "ja" => "システム稼働時間",
                _    => null,
            },
            "SYS-013" => lang switch
            {
                "de" => "Installationsintegrität",
                "es" => "Integridad de la instalación",
                "ja" => "インストール整合性チェック",
                _    => null,
            },
            "SYS-014" => lang switch
            {
                "de" => "Benutzerprofilgröße",
                "es" => "Tamaño del perfil de usuario",
                "ja" => "ユーザープロファイルサイズ",
                _    => null,
            },
            _ => null,
        };
    }

    // ── Check Message Translations ──────────────────────────────────────────

    public static string? GetMessage(CADHealthMonitor.Core.Diagnostics.SystemCheck chk, string lang)
    {
        // A null check, a check with no Details dictionary, or one that was skipped or could not
        // run (the builders below only tell its results apart) yields null for every language, so
        // the caller falls back to English. Below this line, d is never null.
        if (chk?.Details == null || chk.Status is CADHealthMonitor.Core.Diagnostics.CheckStatus.Skipped
                or CADHealthMonitor.Core.Diagnostics.CheckStatus.Error) return null;
        // Each builder gets this dictionary directly and reads it only through D, which uses
        // TryGetValue and never writes to it.
        var d = chk.Details;

        // Every builder gets the status and the dictionary. SYS-001 also gets Severity because its
        // wording for checks that did not fail depends on it. SYS-013 gets MessageEn because its
        // warning text reuses the file list written in the English message. An Id outside SYS-001
        // to SYS-014 returns null.
        return chk.Id switch
        {
            "SYS-001" => GetRAMMessage(lang, chk.Status, chk.Severity, d),
            "SYS-002" => GetDiskMessage(lang, chk.Status, d),
            "SYS-003" => GetDPIMessage(lang, chk.Status, d),
            "SYS-004" => GetTDRMessage(lang, chk.Status, d),
            "SYS-005" => GetDotNetMessage(lang, chk.Status, d),
            "SYS-006" => GetUACMessage(lang, chk.Status, d),
            "SYS-007" => GetAntivirusMessage(lang, chk.Status, d),
            "SYS-008" => GetUpdatesMessage(lang, chk.Status, d),
            "SYS-009" => GetTempMessage(lang, chk.Status, d),
            "SYS-010" => GetPageFileMessage(lang, chk.Status, d),
            "SYS-011" => GetGPUMessage(lang, chk.Status, d),
            "SYS-012" => GetUptimeMessage(lang, chk.Status, d),
            "SYS-013" => GetInstallMessage(lang, chk.Status, chk.MessageEn, d),
            "SYS-014" => GetProfileMessage(lang, chk.Status, d),
            _ => null,
        };
    }

    // ── Per-check message generators ────────────────────────────────────────

    private static string? GetRAMMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        CADHealthMonitor.Core.Diagnostics.CheckSeverity severity, Dictionary<string, string> d)
    {
        // Each value is read through D, which returns the stored string when the key exists and
        // the given fallback otherwise. A missing key therefore shows as "?" in the sentence
        // rather than throwing. Values go into the text as stored, with no parsing or rounding.
        var total = D(d, "TotalRAM_GB", "?");
        var avail = D(d, "AvailableRAM_GB", "?");
        // No unit is added to pct here, unlike DPI_Percent below, so the text shows the stored
        // value as it is.
        var pct = D(d, "UsedPercent", "?");

        // The order of the tests decides the wording. Failed wins over severity, so a failed check
        // with High severity still gets the "very low" sentence. Only after that does severity
        // choose between the low-RAM text and the below-16-GB text.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Failed)
            return lang switch
            {
                "de" => $"Sehr wenig verfügbarer RAM: {avail} GB von {total} GB ({pct} belegt)",
                "es" => $"RAM disponible muy baja: {avail} GB de {total} GB ({pct} en uso)",
                "ja" => $"利用可能なRAMが非常に少ない: {avail} GB / {total} GB ({pct} 使用中)",
                _    => null,
            };
        // High severity with any status other than Failed, such as Warning, gives the low-RAM
        // sentence, which quotes both available and total RAM.
        if (severity == CADHealthMonitor.Core.Diagnostics.CheckSeverity.High)
            return lang switch
            {
                "de" => $"Wenig verfügbarer RAM: {avail} GB von {total} GB ({pct} belegt)",
                "es" => $"RAM disponible baja: {avail} GB de {total} GB ({pct} en uso)",
                "ja" => $"利用可能なRAMが少ない: {avail} GB / {total} GB ({pct} 使用中)",
                _    => null,
            };
        // Medium severity talks only about total installed RAM, so avail and pct are unused on
        // this path. The 16 GB figure is fixed text and is not read from the details.
        if (severity == CADHealthMonitor.Core.Diagnostics.CheckSeverity.Medium)
            return lang switch
            {
                "de" => $"Gesamter RAM ({total} GB) liegt unter der Empfehlung für Autodesk-Produkte (16 GB)",
                "es" => $"RAM total ({total} GB) está por debajo de lo recomendado para productos Autodesk (16 GB)",
                "ja" => $"総RAM ({total} GB) はAutodesk製品の推奨値 (16 GB) を下回っています",
                _    => null,
            };
        // Any other severity, Critical included, reaches this OK line when the status is not
        // Failed. The Japanese variant puts total before avail to fit its word order.
        return lang switch
        {
            "de" => $"RAM OK: {avail} GB verfügbar von {total} GB",
            "es" => $"RAM OK: {avail} GB disponible de {total} GB",
            "ja" => $"RAM正常: {total} GB中 {avail} GB利用可能",
            _    => null,
        };
    }

    /// <summary>
    /// Three tiers chosen by status alone. Only SystemFreeGB is read, and a missing key prints "?
    /// GB".
    /// </summary>
    private static string? GetDiskMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // Every tier quotes the same free-space value, so all three sentences differ only in
        // wording.
        var free = D(d, "SystemFreeGB", "?");
        // Failed gives the "very little space" sentence and must be tested before Warning, because
        // the two tiers share nothing else.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Failed)
            return lang switch
            {
                "de" => $"Sehr wenig Festplattenspeicher: {free} GB verfügbar",
                "es" => $"Espacio en disco muy bajo: {free} GB disponible",
                "ja" => $"ディスク空き容量が非常に少ない: {free} GB利用可能",
                _    => null,
            };
        // Warning gives the milder "little space" sentence.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"Wenig Festplattenspeicher: {free} GB verfügbar",
                "es" => $"Poco espacio en disco: {free} GB disponible",
                "ja" => $"ディスク空き容量が少ない: {free} GB利用可能",
                _    => null,
            };
        // Passed, Info and any other remaining status give the OK line.
        return lang switch
        {
            "de" => $"Festplattenspeicher OK: {free} GB verfügbar",
            "es" => $"Espacio en disco OK: {free} GB disponible",
            "ja" => $"ディスク容量正常: {free} GB利用可能",
            _    => null,
        };
    }

    /// <summary>
    /// Warning and Info share the high-scaling sentence, and every other status reports normal
    /// scaling. The template adds the "%", so a stored 150 prints as "(150%)".
    /// </summary>
    private static string? GetDPIMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // A missing DPI_Percent falls back to "100", so the text reads "(100%)" rather than "?".
        var dpi = D(d, "DPI_Percent", "100");
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning ||
            status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Info)
            return lang switch
            {
                "de" => $"Hohe DPI-Skalierung ({dpi}%) — kann UI-Probleme in Autodesk-Produkten verursachen",
                "es" => $"Escala DPI alta ({dpi}%) — puede causar problemas de interfaz en productos Autodesk",
                "ja" => $"高DPIスケーリング ({dpi}%) — Autodesk製品のUI問題を引き起こす可能性があります",
                _    => null,
            };
        // Passed and Failed both reach this normal-scaling line.
        return lang switch
        {
            "de" => $"DPI-Skalierung normal ({dpi}%)",
            "es" => $"Escala DPI normal ({dpi}%)",
            "ja" => $"DPIスケーリング正常 ({dpi}%)",
            _    => null,
        };
    }

    /// <summary>
    /// Only Warning gets the low-delay sentence. Passed, Failed and Info all get the OK sentence,
    /// which quotes the same value.
    /// </summary>
    private static string? GetTDRMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // When TdrDelay is absent, the fallback "2" is shown, e.g. "TdrDelay = 2s". German and
        // Spanish add "s" after the value and Japanese adds "秒".
        var tdr = D(d, "TdrDelay", "2");
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"TdrDelay = {tdr}s (niedrig) — kann Bildschirmeinfrierungen oder Schwarzbild bei schweren Operationen verursachen",
                "es" => $"TdrDelay = {tdr}s (bajo) — puede causar congelamiento de pantalla o pantalla negra durante operaciones pesadas",
                "ja" => $"TdrDelay = {tdr}秒 (低) — 重い操作中に画面のフリーズやブラックスクリーンを引き起こす可能性があります",
                _    => null,
            };
        // This line also shows the delay value, so a reader can see the setting even when the
        // status is not Warning.
        return lang switch
        {
            "de" => $"TDR-Einstellungen OK (TdrDelay = {tdr}s)",
            "es" => $"Configuración TDR OK (TdrDelay = {tdr}s)",
            "ja" => $"TDR設定正常 (TdrDelay = {tdr}秒)",
            _    => null,
        };
    }

    /// <summary>
    /// The checkmark line is the same in all three languages, but it still returns null for an
    /// unsupported language.
    /// </summary>
    private static string? GetDotNetMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        var ver = D(d, "FrameworkVersion", "?");
        // Only Passed gets the checkmark. Every other status, Failed included, gets the "update to
        // 4.8+" text, with "?" when FrameworkVersion is absent.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Passed)
            return lang switch
            {
                "de" => $".NET Framework {ver} ✓",
                "es" => $".NET Framework {ver} ✓",
                "ja" => $".NET Framework {ver} ✓",
                _    => null,
            };
        // The 4.8+ threshold is fixed text. The version value is only shown here and is never
        // compared.
        return lang switch
        {
            "de" => $".NET Framework {ver} — Update auf 4.8+ empfohlen",
            "es" => $".NET Framework {ver} — se recomienda actualizar a 4.8+",
            "ja" => $".NET Framework {ver} — 4.8以上へのアップデートを推奨",
            _    => null,
        };
    }

    /// <summary>
    /// Status alone picks the sentence, and Level is read only for the enabled line.
    /// </summary>
    private static string? GetUACMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // Level falls back to "Default" when absent, so the enabled line reads, for example, "UAC
        // aktiviert (Default)".
        var level = D(d, "Level", "Default");
        // Warning gives the disabled-UAC sentence and Info the enabled-but-silent sentence.
        // Neither sentence uses Level.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"UAC deaktiviert — kann Probleme mit einigen Autodesk-Produkten verursachen",
                "es" => $"UAC desactivado — puede causar problemas con algunos productos Autodesk",
                "ja" => $"UACが無効 — 一部のAutodesk製品で問題が発生する可能性があります",
                _    => null,
            };
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Info)
            return lang switch
            {
                "de" => $"UAC aktiviert, aber Benachrichtigungen sind deaktiviert",
                "es" => $"UAC activado, pero las notificaciones están desactivadas",
                "ja" => $"UACは有効ですが、通知が無効です",
                _    => null,
            };
        // Passed and every other remaining status report UAC as enabled with the stored level.
        return lang switch
        {
            "de" => $"UAC aktiviert ({level})",
            "es" => $"UAC activado ({level})",
            "ja" => $"UAC有効 ({level})",
            _    => null,
        };
    }

    /// <summary>
    /// The sentence depends on the status and on two detail strings, which are compared with == and
    /// so must match exactly, including case.
    /// </summary>
    private static string? GetAntivirusMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // A missing WindowsDefender entry becomes "Unknown", which fails the "Active" tests below
        // and leads to the not-detected sentence.
        var defStatus = D(d, "WindowsDefender", "Unknown");
        // A missing AutodeskExclusions entry becomes "No", the same as an explicit "No".
        var excl = D(d, "AutodeskExclusions", "No");

        // All three conditions must hold. For example, Info with "Active" and "No" gives the
        // slow-large-files note, while the same values under Passed skip this branch and reach the
        // plain "active ✓" line.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Info && defStatus == "Active" && excl == "No")
            return lang switch
            {
                "de" => $"Windows Defender aktiv ohne Autodesk-Ausnahmen — kann das Öffnen großer Dateien verlangsamen",
                "es" => $"Windows Defender activo sin exclusiones de Autodesk — puede ralentizar la apertura de archivos grandes",
                "ja" => $"Windows Defenderが有効でAutodeskの除外なし — 大きなファイルを開くのが遅くなる可能性があります",
                _    => null,
            };
        // Any WindowsDefender value other than exactly "Active", the "Unknown" fallback included,
        // gives the not-detected text whatever the status.
        if (defStatus != "Active")
            return lang switch
            {
                "de" => $"Virenschutz nicht erkannt (Stellen Sie sicher, dass ein Schutz aktiv ist)",
                "es" => $"Antivirus no detectado (asegúrese de tener protección activa)",
                "ja" => $"ウイルス対策が検出されません（保護が有効であることを確認してください）",
                _    => null,
            };
        // At this point Defender is "Active". Only AutodeskExclusions exactly "Yes" adds the
        // with-exclusions wording, and any other value prints the plain active line.
        return lang switch
        {
            "de" => excl == "Yes" ? $"Windows Defender aktiv mit Autodesk-Ausnahmen ✓" : $"Windows Defender aktiv ✓",
            "es" => excl == "Yes" ? $"Windows Defender activo con exclusiones de Autodesk ✓" : $"Windows Defender activo ✓",
            "ja" => excl == "Yes" ? $"Windows Defender有効（Autodesk除外あり）✓" : $"Windows Defender有効 ✓",
            _    => null,
        };
    }

    /// <summary>
    /// Status alone decides the sentence, and d is not read here.
    /// </summary>
    private static string? GetUpdatesMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // Warning gives the restart-pending sentence.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"Ausstehende Updates erfordern einen Neustart — kann die Stabilität beeinträchtigen",
                "es" => $"Actualizaciones pendientes requieren reinicio — puede afectar la estabilidad",
                "ja" => $"保留中の更新により再起動が必要 — 安定性に影響する可能性があります",
                _    => null,
            };
        // Any status other than Warning, Failed included, says that no updates are pending.
        return lang switch
        {
            "de" => $"Keine ausstehenden Updates",
            "es" => $"No hay actualizaciones pendientes",
            "ja" => $"保留中の更新はありません",
            _    => null,
        };
    }

    /// <summary>
    /// The temp-folder sentence depends only on Warning versus every other status.
    /// </summary>
    private static string? GetTempMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // The size prefers CombinedTempSize_MB, then TotalTempSize_MB, then "?". The inner D is
        // always evaluated as an argument, but its result is used only when the combined key is
        // missing. For example, if only TotalTempSize_MB = 850 is present, the text prints "850
        // MB".
        var size = D(d, "CombinedTempSize_MB", D(d, "TotalTempSize_MB", "?"));
        // Warning gives the large-folder sentence.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"Temp-Ordner groß ({size} MB) — kann die Leistung beeinträchtigen",
                "es" => $"Carpeta temporal grande ({size} MB) — puede afectar el rendimiento",
                "ja" => $"一時フォルダが大きい ({size} MB) — パフォーマンスに影響する可能性があります",
                _    => null,
            };
        // Every other status calls the size normal, even when the size is "?".
        return lang switch
        {
            "de" => $"Temporäre Dateien ({size} MB) im normalen Bereich",
            "es" => $"Archivos temporales ({size} MB) dentro del rango normal",
            "ja" => $"一時ファイル ({size} MB) 正常範囲内",
            _    => null,
        };
    }

    /// <summary>
    /// The page-file sentence depends on Warning versus every other status.
    /// </summary>
    private static string? GetPageFileMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // Both sentences quote AvailPageFile_GB, shown as "?" when absent.
        var avail = D(d, "AvailPageFile_GB", "?");
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"Wenig virtueller Speicher verfügbar ({avail} GB)",
                "es" => $"Poca memoria virtual disponible ({avail} GB)",
                "ja" => $"利用可能な仮想メモリが少ない ({avail} GB)",
                _    => null,
            };
        // Passed, Failed and Info all reach this OK line.
        return lang switch
        {
            "de" => $"Virtueller Speicher OK ({avail} GB verfügbar)",
            "es" => $"Memoria virtual OK ({avail} GB disponible)",
            "ja" => $"仮想メモリ正常 ({avail} GB利用可能)",
            _    => null,
        };
    }

    /// <summary>
    /// Info gives the integrated-GPU sentence with the name. Warning gives the outdated-driver
    /// sentence, which uses neither name nor version. Every other status gives the name-and-version
    /// line.
    /// </summary>
    private static string? GetGPUMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        var name = D(d, "GPUName", "Unknown");
        // DriverVersion falls back to an empty string, so a missing entry prints "(v)" after the
        // name, e.g. "GPU: Unknown (v)" when both keys are absent.
        var driver = D(d, "DriverVersion", "");
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Info)
            return lang switch
            {
                "de" => $"Integrierte GPU ({name}) — Autodesk-Produkte arbeiten besser mit dedizierter GPU (NVIDIA/AMD)",
                "es" => $"GPU integrada ({name}) — los productos Autodesk funcionan mejor con GPU dedicada (NVIDIA/AMD)",
                "ja" => $"内蔵GPU ({name}) — Autodesk製品は専用GPU (NVIDIA/AMD) でより良く動作します",
                _    => null,
            };
        // The one-year age is fixed text and is not read from the details.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"GPU-Treiber ist über 1 Jahr alt — bitte aktualisieren",
                "es" => $"El controlador de GPU tiene más de 1 año — por favor actualice",
                "ja" => $"GPUドライバーが1年以上古い — 更新してください",
                _    => null,
            };
        // This line is the same in all three languages but is still gated on lang, so an
        // unsupported language yields null.
        return lang switch
        {
            "de" => $"GPU: {name} (v{driver})",
            "es" => $"GPU: {name} (v{driver})",
            "ja" => $"GPU: {name} (v{driver})",
            _    => null,
        };
    }

    /// <summary>
    /// Warning quotes the day count, while Info and every other status quote the formatted uptime.
    /// </summary>
    private static string? GetUptimeMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        var uptime = D(d, "UptimeFormatted", "?");
        // UptimeDays is inserted as stored, so a missing key prints "? Tagen", "? días" or "?日間".
        var days = D(d, "UptimeDays", "?");
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"System läuft seit {days} Tagen ohne Neustart — regelmäßiger Neustart empfohlen",
                "es" => $"Sistema funcionando durante {days} días sin reinicio — se recomienda reiniciar periódicamente",
                "ja" => $"システムが{days}日間再起動なしで稼働中 — 定期的な再起動をお勧めします",
                _    => null,
            };
        // The Info line and the default line match in German and Japanese. Only the Spanish
        // wording differs, because the default line adds "del sistema".
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Info)
            return lang switch
            {
                "de" => $"Systemlaufzeit: {uptime}",
                "es" => $"Tiempo de actividad: {uptime}",
                "ja" => $"システム稼働時間: {uptime}",
                _    => null,
            };
        // Passed and Failed share this line with the formatted uptime.
        return lang switch
        {
            "de" => $"Systemlaufzeit: {uptime}",
            "es" => $"Tiempo de actividad del sistema: {uptime}",
            "ja" => $"システム稼働時間: {uptime}",
            _    => null,
        };
    }

    /// <summary>
    /// The English message is passed in because the warning text reuses the file list written there
    /// rather than a Details entry.
    /// </summary>
    private static string? GetInstallMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        string? enMsg, Dictionary<string, string> d)
    {
        var checked_ = D(d, "CriticalFilesChecked", "?");
        // MissingFiles falls back to "0", so a warning without that key prints "(0)" beside the
        // file list.
        var missing = D(d, "MissingFiles", "0");

        // Failed gives the folder-not-found sentence. Neither the checked count nor the missing
        // count is used on this path.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Failed)
        {
            // The path comes from InstallPath, or "?" if that key is absent.
            var path = D(d, "InstallPath", "?");
            return lang switch
            {
                "de" => $"Installationsordner nicht gefunden: {path}",
                "es" => $"Carpeta de instalación no encontrada: {path}",
                "ja" => $"インストールフォルダが見つかりません: {path}",
                _    => null,
            };
        }
        // Warning is the only status whose text can depend on the English message.
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
        {
            // The file list is cut from the English message after its first colon. For example,
            // "Missing critical files: a.dll, b.dll" gives files = "a.dll, b.dll", and with
            // MissingFiles = 2 the German text reads "Fehlende Dateien (2): a.dll, b.dll".
            if (enMsg != null && enMsg.Contains(":"))
            {
                // IndexOf finds the first colon, which Contains has just shown to exist, so the
                // index is never -1. The range runs from just after that colon to the end and is
                // trimmed of surrounding spaces.
                var files = enMsg[(enMsg.IndexOf(':') + 1)..].Trim();
                return lang switch
                {
                    "de" => $"Fehlende Dateien ({missing}): {files}",
                    "es" => $"Archivos faltantes ({missing}): {files}",
                    "ja" => $"欠落ファイル ({missing}): {files}",
                    _    => null,
                };
            }
            // A warning whose English message is null or has no colon returns null for de, es and
            // ja as well, the same result as an untranslated check.
            return null;
        }
        // Passed and any other remaining status report how many files were checked, taken from
        // CriticalFilesChecked.
        return lang switch
        {
            "de" => $"Installationsdateien OK ({checked_} Dateien geprüft)",
            "es" => $"Archivos de instalación OK ({checked_} archivos verificados)",
            "ja" => $"インストールファイル正常 ({checked_} ファイルチェック済み)",
            _    => null,
        };
    }

    /// <summary>
    /// Warning quotes both size and file count, and the other line quotes only size.
    /// </summary>
    private static string? GetProfileMessage(string lang, CADHealthMonitor.Core.Diagnostics.CheckStatus status,
        Dictionary<string, string> d)
    {
        // Size_MB and FileCount each fall back to "?" when missing.
        var size = D(d, "Size_MB", "?");
        var count = D(d, "FileCount", "?");
        if (status == CADHealthMonitor.Core.Diagnostics.CheckStatus.Warning)
            return lang switch
            {
                "de" => $"Autodesk-Einstellungsordner ist groß ({size} MB, {count} Dateien) — kann den Start verlangsamen",
                "es" => $"Carpeta de configuración de Autodesk es grande ({size} MB, {count} archivos) — puede ralentizar el inicio",
                "ja" => $"Autodesk設定フォルダが大きい ({size} MB, {count} ファイル) — 起動が遅くなる可能性があります",
                _    => null,
            };
        // Any status other than Warning, Failed included, reports the profile size as normal.
        return lang switch
        {
            "de" => $"Benutzerprofilgröße normal ({size} MB)",
            "es" => $"Tamaño del perfil de usuario normal ({size} MB)",
            "ja" => $"ユーザープロファイルサイズ正常 ({size} MB)",
            _    => null,
        };
    }

    // ── Fix Translations ────────────────────────────────────────────────────

    public static string? GetFix(CADHealthMonitor.Core.Diagnostics.SystemCheck chk, string lang)
    {
        // The switch matches the pair (Id, Severity), tries the arms top to bottom, and uses the
        // first match. Only SYS-001 depends on Severity: Critical, High and Medium each have their
        // own advice, and any other SYS-001 severity reaches the final discard arm and returns
        // null. Every other Id matches whatever its severity. Status is never consulted, so a
        // passing check still gets a fix string. chk is dereferenced without a null test, unlike
        // in GetMessage, so it must not be null.
        return (chk.Id, chk.Severity) switch
        {
            ("SYS-001", CADHealthMonitor.Core.Diagnostics.CheckSeverity.Critical) => lang switch {
                "de" => "Schließen Sie unnötige Programme sofort, starten Sie den Computer neu oder erweitern Sie den RAM",
                "es" => "Cierre programas innecesarios inmediatamente, reinicie el equipo o agregue más RAM",
                "ja" => "不要なプログラムを直ちに閉じるか、PCを再起動するか、RAMを増設してください",
                _    => null,
            },
            ("SYS-001", CADHealthMonitor.Core.Diagnostics.CheckSeverity.High) => lang switch {
                "de" => "Schließen Sie einige Programme, um Speicher freizugeben",
                "es" => "Cierre algunos programas para liberar memoria",
                "ja" => "メモリを解放するためにいくつかのプログラムを閉じてください",
                _    => null,
            },
            ("SYS-001", CADHealthMonitor.Core.Diagnostics.CheckSeverity.Medium) => lang switch {
                "de" => "Es wird empfohlen, auf mindestens 16 GB RAM aufzurüsten",
                "es" => "Se recomienda actualizar a al menos 16 GB de RAM",
                "ja" => "少なくとも16GBのRAMへのアップグレードをお勧めします",
                _    => null,
            },
            ("SYS-002", _) => lang switch {
                "de" => "Alte Dateien löschen oder Festplatte erweitern",
                "es" => "Elimine archivos antiguos o amplíe el disco",
                "ja" => "古いファイルを削除するかディスクを拡張してください",
                _    => null,
            },
            ("SYS-003", _) => lang switch {
                "de" => "Rechtsklick auf App > Eigenschaften > Kompatibilität > Hohe DPI-Einstellungen ändern > Überschreiben > System",
                "es" => "Clic derecho en la app > Propiedades > Compatibilidad > Cambiar config. DPI alto > Invalidar > Sistema",
                "ja" => "アプリを右クリック > プロパティ > 互換性 > 高DPI設定の変更 > オーバーライド > システム",
                _    => null,
            },
            ("SYS-004", _) => lang switch {
                "de" => "TdrDelay auf 8 oder höher setzen in Registry: HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\TdrDelay = 8, dann Computer neu starten",
                "es" => "Establezca TdrDelay a 8 o más en Registry: HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\TdrDelay = 8, luego reinicie",
                "ja" => "レジストリでTdrDelayを8以上に設定: HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\TdrDelay = 8、その後PCを再起動",
                _    => null,
            },
            ("SYS-005", _) => lang switch {
                "de" => ".NET Framework 4.8.1 von der Microsoft-Website herunterladen und installieren",
                "es" => "Descargue e instale .NET Framework 4.8.1 desde el sitio web de Microsoft",
                "ja" => "Microsoftのウェブサイトから.NET Framework 4.8.1をダウンロードしてインストールしてください",
                _    => null,
            },
            ("SYS-006", _) => lang switch {
                "de" => "UAC in Windows-Einstellungen > Benutzerkontensteuerung aktivieren",
                "es" => "Active UAC en Configuración de Windows > Control de cuentas de usuario",
                "ja" => "Windows設定 > ユーザーアカウント制御でUACを有効にしてください",
                _    => null,
            },
            ("SYS-007", _) => lang switch {
                "de" => "Autodesk-Ordner zu Windows Defender-Ausnahmen hinzufügen:\nWindows-Sicherheit > Virenschutz > Einstellungen > Ausnahmen",
                "es" => "Agregue la carpeta de Autodesk a las exclusiones de Windows Defender:\nSeguridad de Windows > Protección antivirus > Configuración > Exclusiones",
                "ja" => "AutodeskフォルダをWindows Defenderの除外に追加:\nWindowsセキュリティ > ウイルス対策 > 設定 > 除外",
                _    => null,
            },
            ("SYS-008", _) => lang switch {
                "de" => "Computer neu starten, um die Installation der Updates abzuschließen",
                "es" => "Reinicie el equipo para completar la instalación de actualizaciones",
                "ja" => "アップデートのインストールを完了するためにPCを再起動してください",
                _    => null,
            },
            ("SYS-009", _) => lang switch {
                "de" => "Temporäre Dateien löschen mit Windows Datenträgerbereinigung",
                "es" => "Elimine archivos temporales con la limpieza de disco de Windows",
                "ja" => "Windowsディスククリーンアップで一時ファイルを削除してください",
                _    => null,
            },
            ("SYS-010", _) => lang switch {
                "de" => "Systemsteuerung > Erweitert > Leistung > Virtueller Speicher > Auf 1,5× RAM setzen",
                "es" => "Panel de control > Avanzado > Rendimiento > Memoria virtual > Establecer en 1,5× RAM",
                "ja" => "システムのプロパティ > 詳細設定 > パフォーマンス > 仮想メモリ > RAMの1.5倍に設定",
                _    => null,
            },
            ("SYS-011", _) => lang switch {
                "de" => "Neuesten Treiber von der Herstellerwebsite herunterladen",
                "es" => "Descargue el controlador más reciente del sitio web del fabricante",
                "ja" => "メーカーのウェブサイトから最新のドライバーをダウンロードしてください",
                _    => null,
            },
            ("SYS-012", _) => lang switch {
                "de" => "Computer neu starten, um Ressourcen freizugeben und Updates anzuwenden",
                "es" => "Reinicie el equipo para liberar recursos y aplicar actualizaciones",
                "ja" => "リソースを解放しアップデートを適用するためにPCを再起動してください",
                _    => null,
            },
            ("SYS-013", _) => lang switch {
                "de" => "Reparatur über Systemsteuerung > Programme ausführen oder neu installieren",
                "es" => "Ejecute la reparación desde Panel de control > Programas o reinstale",
                "ja" => "コントロールパネル > プログラムから修復を実行するか、再インストールしてください",
                _    => null,
            },
            ("SYS-014", _) => lang switch {
                "de" => "Alte Dateien aus dem Einstellungsordner löschen oder Einstellungen zurücksetzen",
                "es" => "Limpie archivos antiguos de la carpeta de configuración o restablezca la configuración",
                "ja" => "設定フォルダの古いファイルを削除するか、設定をリセットしてください",
                _    => null,
            },
            _ => null,
        };
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private static string D(Dictionary<string, string> d, string key, string fallback = "?")
        => d.TryGetValue(key, out var v) ? v : fallback;
}
