using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimEngineOptimizer.Modules;

/// <summary>
/// Выбор текущего языка интерфейса.
/// </summary>
public static class LocalizationHelper
{
    /// <summary>
    /// Получить текущий язык игры из PlayerPrefs.
    /// </summary>
    public static string GetLanguage()
    {
        // Falls back to "English" when no language has been saved yet.
        return PlayerPrefs.GetString("language", "English");
    }

    /// <summary>
    /// Язык интерфейса русский.
    /// </summary>
    public static bool IsRussian()
    {
        return GetLanguage().Equals("Russian", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Язык интерфейса украинский.
    /// </summary>
    public static bool IsUkrainian()
    {
        return GetLanguage().Equals("Ukrainian", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Язык интерфейса испанский.
    /// </summary>
    public static bool IsSpanish()
    {
        return GetLanguage().Equals("Spanish", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Выбрать язык на основе текущей локали.
    /// </summary>
    public static string T(string english, string russian, string ukrainian, string spanish)
    {
        // The language is read from PlayerPrefs on every call, so results follow a language change
        // without a restart; any unlisted language gets the English text.
        string lang = GetLanguage();
        if (lang.Equals("Russian", StringComparison.OrdinalIgnoreCase))
            return russian;
        if (lang.Equals("Ukrainian", StringComparison.OrdinalIgnoreCase))
            return ukrainian;
        if (lang.Equals("Spanish", StringComparison.OrdinalIgnoreCase))
            return spanish;
        return english;
    }
}

/// <summary>
/// Показывает подсказку к опции настройки при наведении курсора.
/// </summary>
public class VPOTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string Description;

    public void OnPointerEnter(PointerEventData eventData)
    {
        // An empty or null description shows no tooltip, but leaving the element always hides the
        // tooltip.
        if (!string.IsNullOrEmpty(Description))
            VPOSettingsMenu.ShowTooltip(Description);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        VPOSettingsMenu.HideTooltip();
    }
}
