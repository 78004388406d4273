/*
 * Holds the wizard's interface text in two languages. Each key maps to a two-element array, with
 * Russian at index 0 and English at index 1, and Get picks one entry by the shared En flag.
 * UpdateEngine also uses it for its no-backup error, so that message follows whichever language is
 * selected when the rollback runs.
 */
using System.Collections.Generic;

/// <summary>Bilingual UI strings (RU / EN) for the Update Wizard.</summary>
static class WizardLang
{
    /// <summary>false = Russian (default), true = English.</summary>
    public static bool En = false;

    /// <summary>
    /// Every array must hold exactly two entries in this order, because Get indexes directly and a
    /// shorter array would throw. Keys are matched case-sensitively by the default comparer.
    /// </summary>
    static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
    {
        { "winTitle",      new[] { "Android Helper · Мастер обновлений (.update)", "Android Helper · Update Wizard (.update)" } },
        { "subHeader",     new[] { "Установка патчей и обновлений из ссылки или файла .update", "Install patches and updates from a .update link or local file" } },
        { "step1Title",    new[] { "Шаг 1 из 4 · Источник обновления (.update)", "Step 1 of 4 · Update Source (.update)" } },
        { "urlLbl",        new[] { "Вставьте прямую ссылку на .update (HTTPS):", "Paste direct .update URL (HTTPS):" } },
        { "orLocal",       new[] { "Или выберите скачанный .update файл с диска (можно перетащить в окно):", "Or select a downloaded .update file from disk (or drag & drop here):" } },
        { "browse",        new[] { "Обзор…", "Browse…" } },
        { "targetLbl",     new[] { "Папка Android Helper:", "Android Helper folder:" } },
        { "curVer",        new[] { "Текущая версия:", "Installed version:" } },
        { "next",          new[] { "Далее →", "Next →" } },
        { "back",          new[] { "← Назад", "← Back" } },
        { "cancel",        new[] { "Отмена", "Cancel" } },
        { "close",         new[] { "Готово", "Finish" } },
        { "rollback",      new[] { "Откатить прошлое обновление", "Rollback last update" } },
        { "step2Title",    new[] { "Шаг 2 из 4 · Проверка и состав обновления", "Step 2 of 4 · Review & Verification" } },
        { "verLbl",        new[] { "Версия пакета:", "Package version:" } },
        { "platLbl",       new[] { "Платформа:", "Target platform:" } },
        { "shaOk",         new[] { "SHA-256: все файлы проверены и целостны", "SHA-256: all payload files verified" } },
        { "installBtn",    new[] { "Установить обновление →", "Install Update →" } },
        { "step3Title",    new[] { "Шаг 3 из 4 · Резервная копия и установка", "Step 3 of 4 · Backup & Install" } },
        { "step4Title",    new[] { "Шаг 4 из 4 · Обновление завершено", "Step 4 of 4 · Update Complete" } },
        { "doneMsg",       new[] { "Обновление успешно применено. Предыдущая версия сохранена в backups/.", "Update applied successfully. Previous files are backed up in backups/." } },
        { "launchBtn",     new[] { "Запустить Android Helper", "Launch Android Helper" } },
        { "needSource",    new[] { "Вставьте ссылку на .update или выберите локальный файл.", "Paste a .update URL or pick a local .update file." } },
        { "badTarget",     new[] { "Указанная папка не похожа на Android Helper (не найдены AndroidHelper.exe / src/core.py).", "Selected folder does not contain an Android Helper installation." } },
        { "downloading",   new[] { "Скачивание .update…", "Downloading .update…" } },
        { "verifying",     new[] { "Распаковка и проверка SHA-256…", "Reading and verifying SHA-256…" } },
        { "confirmCloseApp", new[] { "Перед установкой необходимо закрыть запущенный AndroidHelper.exe / AndroidWorker.exe. Закрыть сейчас?", "Running AndroidHelper.exe / AndroidWorker.exe must be closed first. Close now?" } },
        { "rollbackOk",    new[] { "Откат выполнен успешно.", "Rollback completed successfully." } },
        { "noBackup",      new[] { "Резервных копий не найдено.", "No backups found in this folder." } },
    };

    /// <summary>
    /// An unknown key comes back unchanged, so Get("missing") yields "missing" rather than
    /// throwing. A known key such as "next" yields "Next →" when En is true.
    /// </summary>
    public static string Get(string k)
    {
        string[] arr;
        if (!T.TryGetValue(k, out arr)) return k;
        // En is read on every call, so switching it changes all later lookups without reloading
        // anything.
        return arr[En ? 1 : 0];
    }
}
