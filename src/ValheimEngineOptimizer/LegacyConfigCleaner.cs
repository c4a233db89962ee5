/*
 * Deletes old config files with a matching name pattern from the top level of the BepInEx config
 * folder, keeping the current one, at most once per PlayerPrefs store. A PlayerPrefs flag set
 * after the scan makes later calls return at once. A failed delete of a single file is logged and
 * skipped. A missing folder, or any other exception, returns before the flag is set, so the scan
 * runs again on the next call.
 */
using System;
using System.IO;
using UnityEngine;
using BepInEx;

namespace ValheimEngineOptimizer
{
    /// <summary>
    /// Модуль автоматической очистки старых конфигов.
    /// Выполняет однократное удаление устаревших файлов конфигурации.
    /// </summary>
    public static class LegacyConfigCleaner
    {
        /// <summary>
        /// The cleanup counts as done only when this key holds 1; when the key is absent, GetInt
        /// returns the default 0 and the scan runs.
        /// </summary>
        private const string PREFS_CLEANED_KEY = "VPO_Legacy_Configs_Purged_v1";

        public static void CleanOldConfigsOnce()
        {
            // Проверяем PlayerPrefs, чтобы не запускать сканирование папки каждый раз
            if (PlayerPrefs.GetInt(PREFS_CLEANED_KEY, 0) == 1)
            {
                return;
            }

            try
            {
                string configDir = Paths.ConfigPath;
                // A missing config folder returns before the flag is written, so the check repeats
                // on the next call.
                if (!Directory.Exists(configDir))
                {
                    return;
                }

                string currentConfig = "com.Dalnono.ValheimPerformanceOverhaul_WATER.cfg";

                // Ищем файлы старых имен
                string[] filesToDelete = Directory.GetFiles(configDir, "com.Dalnono.ValheimPerformance*.cfg", SearchOption.TopDirectoryOnly);
                int deletedCount = 0;

                // The search pattern also matches the current config, so it is excluded by name
                // below; case is ignored, so a copy with different casing is kept too.
                foreach (string filePath in filesToDelete)
                {
                    string fileName = Path.GetFileName(filePath);

                    // Пропускаем актуальный файл конфигурации
                    if (string.Equals(fileName, currentConfig, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A failed delete only logs a warning and continues, and the flag is still set
                    // afterwards, so that file is not retried.
                    try
                    {
                        File.Delete(filePath);
                        deletedCount++;
                        Debug.Log($"[VPO Cleaner] Удален устаревший файл конфигурации: {fileName}");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[VPO Cleaner] Не удалось удалить {fileName}: {ex.Message}");
                    }
                }

                if (deletedCount > 0)
                {
                    Debug.Log($"[VPO Cleaner] Очистка завершена. Удалено старых конфигов: {deletedCount}");
                }

                // Ставим отметку в PlayerPrefs, чтобы больше этот код никогда не запускался
                PlayerPrefs.SetInt(PREFS_CLEANED_KEY, 1);
                // Save writes the flag to disk right away instead of waiting for a normal
                // shutdown.
                PlayerPrefs.Save();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[VPO Cleaner] Ошибка при проверке старых конфигов: {ex.Message}");
            }
        }
    }
}
