/*
 * Holds the process-wide language code and turns English action titles into German, Spanish or
 * Japanese text. When no entry applies, it falls back to the caller's Arabic title or the English
 * title itself. The model classes read Current inside their Display properties at every access, so
 * setting it changes what DisplayTitle, DisplaySummaryText and DisplayTranslation return from then
 * on. TranslateAction needs both titles: Arabic text comes from the caller, while the other
 * languages are looked up by the English wording.
 */
using System.Collections.Generic;

namespace CADHealthMonitor.Core.Models
{
    /// <summary>
    /// Stores the current app language so Core models can output the correct language
    /// </summary>
    public static class AppLanguage
    {
        /// <summary>
        /// A single static value shared by the whole process, compared ordinally against "ar".
        /// Values such as "AR" or "ar-SA" therefore count as non-Arabic and take the
        /// lookup-or-English path.
        /// </summary>
        public static string Current { get; set; } = "ar";

        // Action translations per language, keyed by the English title
        private static readonly Dictionary<string, Dictionary<string, string>> _actionTranslations = new()
        {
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
                ["Close applications"] = "Anwendungen schließen",
                ["Reset settings"] = "Einstellungen zurücksetzen",
                ["Reset profile"] = "Profil zurücksetzen",
                ["Restart AutoCAD"] = "AutoCAD neu starten",
                ["Restart Revit"] = "Revit neu starten",
                ["Save a safe copy"] = "Sichere Kopie speichern",
                ["Use RECOVER"] = "RECOVER verwenden",
                ["Audit model"] = "Modell prüfen",
                ["Check license"] = "Lizenz überprüfen",
                ["Check printer"] = "Drucker überprüfen",
                ["Check permissions"] = "Berechtigungen überprüfen",
                ["Add RAM"] = "RAM erweitern",
                ["Split drawing"] = "Zeichnung aufteilen",
                ["Reduce model size"] = "Modellgröße reduzieren",
                ["Reload XREFs"] = "XREFs neu laden",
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
                ["Close applications"] = "Cerrar aplicaciones",
                ["Reset settings"] = "Restablecer configuración",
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
                ["Close applications"] = "アプリケーションを閉じる",
                ["Reset settings"] = "設定をリセット",
            },
        };

        /// <summary>
        /// Translate an action title to the current app language
        /// </summary>
        public static string TranslateAction(string arabicTitle, string englishKey)
        {
            // With no English key there is nothing to look up, so the Arabic title is returned
            // unchanged, even when Current is not Arabic and even when that title is null.
            if (string.IsNullOrEmpty(englishKey)) return arabicTitle;
            // Arabic shows the caller's text directly. The English key is used only when no Arabic
            // title was passed.
            if (Current == "ar") return arabicTitle ?? englishKey;
            
            // Look up the English key in the current language's dictionary
            if (_actionTranslations.TryGetValue(Current, out var langDict) &&
                langDict.TryGetValue(englishKey, out var translated))
            {
                // Reached only when Current has a table and that table holds the exact key; for
                // example, Current "de" with "Reset" yields "Zurücksetzen". A code with no table,
                // such as "en" or "fr", or a missing title skips to the English fallback below.
                return translated;
            }
            
            // Fallback to the English key itself
            return englishKey;
        }
    }
}
