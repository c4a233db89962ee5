/*
 * Builds an in-game overlay that lists BepInEx config entries as editable rows, and the hooks that
 * open it. Harmony postfixes clone the start screen's Settings button into a VPO button and poll
 * hotkeys in Menu.Update and FejdStartup.Update, and each of these routes calls
 * ToggleSettingsMenu. OpenMenu builds a canvas with a scroll view and lets GenerateConfigUI fill
 * it with one row per entry, storing each row's repaint delegate in _uiRefreshCallbacks so that a
 * preset change can redraw every control through RefreshAllUIElements. CloseMenu destroys the
 * canvas and drops the tooltip references, so the next open rebuilds everything from the current
 * config values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimEngineOptimizer.Modules.AutoProfile;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch]
    public static class VPOSettingsMenu
    {
        /// <summary>
        /// Config file whose entries the menu lists and that the close button saves; while it is
        /// null the menu opens with an empty scroll area and saving is skipped.
        /// </summary>
        public static ConfigFile ConfigInstance;

        /// <summary>
        /// Polled in both the Menu and FejdStartup update postfixes; because it is read every
        /// frame, assigning a new key takes effect on the next frame.
        /// </summary>
        public static KeyCode MenuHotkey = KeyCode.F6;
        /// <summary>
        /// Polled only in the Menu.Update postfix, so it does nothing on the start screen, and it
        /// is ignored while StaticBatchingManager.Instance is null.
        /// </summary>
        public static KeyCode BatchHotkey = KeyCode.F7;

        /// <summary>
        /// Tells ToggleSettingsMenu which way the next toggle goes; CloseMenu also resets it, so
        /// the flag and the canvas stay in step on every close path.
        /// </summary>
        private static bool _isMenuOpen = false;
        /// <summary>
        /// Root of the overlay; null means closed, and OpenMenu returns early while it is set so
        /// that two canvases are never stacked.
        /// </summary>
        private static GameObject _settingsCanvas;
        /// <summary>
        /// Tooltip panel and its text are rebuilt on each open and nulled on close, which turns
        /// ShowTooltip into a no-op while the menu is closed.
        /// </summary>
        private static GameObject _tooltipGO;
        private static Text _tooltipText;

        /// <summary>
        /// Holds one repaint delegate per row that got a control; OpenMenu clears it before
        /// building rows, because the old closures point at objects of the destroyed canvas.
        /// </summary>
        private static readonly List<Action> _uiRefreshCallbacks = new List<Action>(64);

        #region MAIN MENU INTEGRATION & HOTKEYS

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        [HarmonyPostfix]
        public static void AddMainMenuButton(FejdStartup __instance)
        {
            // Each lookup below returns quietly when its object is missing, so a start screen with
            // a different layout is left unchanged instead of throwing.
            if (__instance == null) return;

            var menuRoot = Utils.FindChild(__instance.transform, "Menu", Utils.IterativeSearchType.DepthFirst);
            if (menuRoot == null) return;

            // Falls back to a child named "Button_Settings" when none is named "Settings".
            var settingsBtn = Utils.FindChild(menuRoot, "Settings", Utils.IterativeSearchType.DepthFirst) ?? Utils.FindChild(menuRoot, "Button_Settings", Utils.IterativeSearchType.DepthFirst);
            if (settingsBtn == null) return;

            var container = settingsBtn.parent;
            if (container == null) return;

            // Stops a second copy from being added when FejdStartup.Start runs again with the same
            // menu.
            if (container.Find("Button_VPOSettings") != null) return;

            // Cloning the existing button reuses its look and layout components, so the new entry
            // matches the other menu buttons.
            var newButton = UnityEngine.Object.Instantiate(settingsBtn.gameObject, container);
            newButton.name = "Button_VPOSettings";

            // The copied Localize components are removed right away, so none of them remains on
            // the clone alongside the custom label.
            var locScripts = newButton.GetComponentsInChildren<Localize>(true);
            foreach (var l in locScripts) UnityEngine.Object.DestroyImmediate(l);

            string localizedText = LocalizationHelper.T("VPO SETTINGS", "НАСТРОЙКИ VPO", "НАЛАШТУВАННЯ VPO", "AJUSTES VPO");
            var btnText = newButton.GetComponentInChildren<Text>(true);
            if (btnText != null) btnText.text = localizedText;

            // TextMeshPro labels are matched by type name and set through reflection on a "text"
            // property, which avoids referencing those types directly; the ?. call skips any
            // matched type without such a property.
            var tmpComponents = newButton.GetComponentsInChildren<Component>(true);
            foreach (var comp in tmpComponents)
            {
                if (comp != null && comp.GetType().Name.Contains("TextMeshPro"))
                {
                    comp.GetType().GetProperty("text")?.SetValue(comp, localizedText, null);
                }
            }

            // Taking the Settings button's index pushes Settings down by one, so the VPO button
            // sits directly above it.
            int idx = settingsBtn.GetSiblingIndex();
            newButton.transform.SetSiblingIndex(idx);

            var btnComp = newButton.GetComponent<Button>();
            if (btnComp != null)
            {
                // A fresh event drops any persistent listeners copied from the Settings button, so
                // a click only toggles this menu.
                btnComp.onClick = new Button.ButtonClickedEvent();
                btnComp.onClick.AddListener(ToggleSettingsMenu);
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        [HarmonyPostfix]
        private static void Menu_Update_Hotkey()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding the key does not
            // flip the menu every frame.
            if (Input.GetKeyDown(MenuHotkey)) ToggleSettingsMenu();
            if (Input.GetKeyDown(BatchHotkey)) StaticBatchingManager.Instance?.ToggleAnchorAtPlayerPosition();
        }

        [HarmonyPatch(typeof(FejdStartup), "Update")]
        [HarmonyPostfix]
        private static void FejdStartup_Update_Hotkey()
        {
            // Start-screen copy of the menu hotkey; the batch hotkey is deliberately not polled
            // here.
            if (Input.GetKeyDown(MenuHotkey)) ToggleSettingsMenu();
        }

        /// <summary>
        /// Shared entry point for the hotkeys, the main-menu button and the close button; it flips
        /// the flag first and then builds or tears down the UI to match.
        /// </summary>
        public static void ToggleSettingsMenu()
        {
            _isMenuOpen = !_isMenuOpen;
            if (_isMenuOpen) OpenMenu();
            else CloseMenu();
        }

        #endregion

        #region UI CONSTRUCTOR

        private static void OpenMenu()
        {
            // Guard against rebuilding when a canvas already exists, for example if the flag and
            // the canvas fall out of step.
            if (_settingsCanvas != null) return;
            _uiRefreshCallbacks.Clear();

            _settingsCanvas = new GameObject("VPOSettingsCanvas");
            // Layer 5 is Unity's built-in UI layer; DontDestroyOnLoad keeps the overlay alive
            // across scene loads, so a menu opened on the start screen survives loading a world.
            _settingsCanvas.layer = 5;
            UnityEngine.Object.DontDestroyOnLoad(_settingsCanvas);

            var canvas = _settingsCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order makes this overlay draw above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 10000;
            _settingsCanvas.AddComponent<CanvasScaler>();
            // GraphicRaycaster is what lets the buttons and input fields on this canvas receive
            // pointer clicks.
            _settingsCanvas.AddComponent<GraphicRaycaster>();

            var bg = MakeRect("Background", _settingsCanvas.transform, new Color(0.05f, 0.05f, 0.05f, 0.98f));
            // With both anchors at the center, sizeDelta is the absolute size, so the panel is a
            // fixed 800x650 box centered on screen.
            SetRect(bg, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(800f, 650f), Vector2.zero);
            var outline = bg.AddComponent<Outline>();
            outline.effectColor = new Color(0.3f, 0.3f, 0.3f, 1f);
            outline.effectDistance = new Vector2(2, -2);

            string mainTitle = LocalizationHelper.T("OPTIMIZER CONFIGURATION", "НАСТРОЙКИ ОПТИМИЗАТОРА", "НАЛАШТУВАННЯ ОПТИМІЗАТОРА", "CONFIGURACIÓN DEL OPTIMIZADOR");
            var title = MakeText("Header", bg.transform, mainTitle, 26, new Color(1f, 0.7f, 0.2f), FontStyle.Bold);
            // Anchored to the top tenth of the panel across its full width, then nudged 10 units
            // down.
            SetRect(title.gameObject, new Vector2(0f, 0.9f), new Vector2(1f, 1f), Vector2.zero, new Vector2(0, -10));

            var closeBtn = MakeRect("CloseBtn", bg.transform, new Color(0.7f, 0.2f, 0.2f, 1f));
            // Anchored to the bottom center, 300x45 and raised 35 units. The click saves the
            // config before toggling; since the flag is true while the menu is open, the toggle
            // closes it.
            SetRect(closeBtn, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(300f, 45f), new Vector2(0, 35f));
            string closeLabel = LocalizationHelper.T("CLOSE & SAVE", "ЗАКРЫТЬ И СОХРАНИТЬ", "ЗАКРИТИ ТА ЗБЕРЕГТИ", "CERRAR Y GUARDAR");
            MakeText("CloseTxt", closeBtn.transform, closeLabel, 18, Color.white, FontStyle.Bold);
            closeBtn.AddComponent<Button>().onClick.AddListener(() => { ConfigInstance?.Save(); ToggleSettingsMenu(); });

            var scrollRectObj = MakeRect("ScrollArea", bg.transform, new Color(0f, 0f, 0f, 0.6f));
            // Covers 2–98% of the width and 12–88% of the height, which leaves strips for the
            // title above and the close button below.
            SetRect(scrollRectObj, new Vector2(0.02f, 0.12f), new Vector2(0.98f, 0.88f), Vector2.zero, Vector2.zero);

            var scrollbarObj = MakeRect("Scrollbar", scrollRectObj.transform, new Color(0.1f, 0.1f, 0.1f, 1f));
            // Anchors the bar to the right edge and stretches it vertically, 15 units wide; the
            // right-hand pivot with a -5 offset insets it 5 units from the edge.
            SetRect(scrollbarObj, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(15f, 0f), new Vector2(-5f, 0f));
            scrollbarObj.GetComponent<RectTransform>().pivot = new Vector2(1f, 0.5f);

            var handleObj = MakeRect("Handle", scrollbarObj.transform, new Color(0.4f, 0.4f, 0.4f, 1f));
            // A sizeDelta of -4 on stretched anchors insets the handle 2 units on each side of the
            // bar.
            SetRect(handleObj, Vector2.zero, Vector2.one, new Vector2(-4f, -4f), Vector2.zero);

            var scrollbar = scrollbarObj.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleObj.GetComponent<RectTransform>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            var viewport = MakeRect("Viewport", scrollRectObj.transform, new Color(1f, 1f, 1f, 0.01f));
            // Shrinking the width by 25 while shifting left by 12.5 keeps the left edge at 0 and
            // moves the right edge 25 units in, clearing the space the scrollbar uses.
            SetRect(viewport, Vector2.zero, Vector2.one, new Vector2(-25f, 0f), new Vector2(-12.5f, 0f));
            // Clips rows that scroll outside the viewport.
            viewport.AddComponent<RectMask2D>();

            var content = MakeRect("Content", viewport.transform, Color.clear);
            var contentRect = content.GetComponent<RectTransform>();
            // Top-anchored, horizontally stretched and pivoted at the top, so any growth in height
            // extends downward from the top of the viewport.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = new Vector2(0f, 0f);

            var vLayout = content.AddComponent<VerticalLayoutGroup>();
            vLayout.childControlHeight = true;
            vLayout.childControlWidth = true;
            vLayout.childForceExpandHeight = false;
            vLayout.childForceExpandWidth = true;
            vLayout.spacing = 8f;
            vLayout.padding = new RectOffset(15, 15, 15, 15);

            // Sets the content height to the layout's preferred height (row heights plus 8 spacing
            // per gap plus 30 padding), which gives the ScrollRect its scroll range.
            var sizeFitter = content.AddComponent<ContentSizeFitter>();
            sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollRect = scrollRectObj.AddComponent<ScrollRect>();
            scrollRect.content = contentRect;
            scrollRect.viewport = viewport.GetComponent<RectTransform>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped stops scrolling past either end; 120 is the distance moved per wheel step.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 120f;
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // Rows are built before the tooltip so that the tooltip panel is a later sibling and
            // draws over them.
            GenerateConfigUI(content.transform);
            CreateTooltipUI(_settingsCanvas.transform);
        }

        /// <summary>
        /// Public so that code outside the menu can repaint every control. A throwing callback is
        /// swallowed, so the remaining ones still run.
        /// </summary>
        public static void RefreshAllUIElements()
        {
            for (int i = 0; i < _uiRefreshCallbacks.Count; i++)
            {
                try { _uiRefreshCallbacks[i]?.Invoke(); }
                catch { }
            }
        }

        private static void GenerateConfigUI(Transform contentParent)
        {
            // Without a config file the scroll area stays empty.
            if (ConfigInstance == null) return;

            // Hides sections whose name contains "State" or "Compatibility Guard" and keys
            // starting with "_". Sections are sorted by their leading number, and those without
            // one get 999, so "2 Rendering" comes before "10 Network" (a plain string sort would
            // reverse them), while unnumbered sections follow, sorted by name.
            var groupedEntries = ConfigInstance
                .Select(kvp => kvp.Value)
                .Where(x => !x.Definition.Section.Contains("State") &&
                            !x.Definition.Section.Contains("Compatibility Guard") &&
                            !x.Definition.Key.StartsWith("_"))
                .GroupBy(x => x.Definition.Section)
                .OrderBy(x => {
                    var match = Regex.Match(x.Key, @"^\d+");
                    return match.Success ? int.Parse(match.Value) : 999;
                })
                .ThenBy(x => x.Key);

            foreach (var group in groupedEntries)
            {
                // When a section holds any preset entry, only the preset entries are rendered; a
                // section with one preset and three bools shows just the preset button.
                bool hasPresetGroup = group.Any(e => e.SettingType == typeof(OptimizationPreset));
                var entriesToRender = hasPresetGroup
                    ? group.Where(e => e.SettingType == typeof(OptimizationPreset)).ToList()
                    : group.ToList();

                if (entriesToRender.Count == 0) continue;

                string rawKey = group.Key;
                // Section names go through ConfigLocalization and are upper-cased; the two leading
                // spaces indent the header, since the text spans the full width.
                string displayKey = ConfigLocalization.Display(rawKey).ToUpper();

                var headerText = MakeText("Cat_" + rawKey, contentParent, "  " + displayKey, 18, new Color(0.4f, 0.8f, 1f), FontStyle.Bold);
                headerText.alignment = TextAnchor.MiddleLeft;
                var headerLayout = headerText.gameObject.AddComponent<LayoutElement>();
                // The vertical layout controls child heights, so this LayoutElement fixes each
                // header at 35 units.
                headerLayout.minHeight = 35f;
                headerLayout.preferredHeight = 35f;

                foreach (var entry in entriesToRender)
                {
                    // One 40-unit row per entry, faintly tinted so that rows stand apart from the
                    // background.
                    var rowGo = MakeRect("Row_" + entry.Definition.Key, contentParent, new Color(1, 1, 1, 0.05f));
                    var rowLayout = rowGo.AddComponent<LayoutElement>();
                    rowLayout.minHeight = 40f;
                    rowLayout.preferredHeight = 40f;

                    string descRaw = entry.Description?.Description;
                    if (!string.IsNullOrEmpty(descRaw))
                    {
                        // The tooltip trigger is attached only when the entry has a non-empty
                        // description.
                        var tooltipTrigger = rowGo.AddComponent<VPOTooltipTrigger>();
                        tooltipTrigger.Description = descRaw;
                    }

                    // The label has flexibleWidth 1 and each control has a fixed preferred width
                    // with flexibleWidth 0, so the label takes whatever width remains.
                    var hLayout = rowGo.AddComponent<HorizontalLayoutGroup>();
                    hLayout.childControlWidth = true;
                    hLayout.childControlHeight = true;
                    hLayout.childForceExpandWidth = false;
                    hLayout.childForceExpandHeight = true;
                    hLayout.spacing = 10f;
                    hLayout.padding = new RectOffset(15, 15, 5, 5);

                    string displayName = ConfigLocalization.Display(entry.Definition.Key);
                    var label = MakeText("Label", rowGo.transform, displayName, 15, Color.white, FontStyle.Normal);
                    label.alignment = TextAnchor.MiddleLeft;
                    var labelLayout = label.gameObject.AddComponent<LayoutElement>();
                    labelLayout.flexibleWidth = 1f;

                    // Text of the default value, shown in the reset button's tooltip: bools as
                    // localized enabled or disabled, presets by localized name, and other types
                    // through ToString, so a float appears in the current culture's format.
                    string defValStr = "";
                    if (entry.DefaultValue != null)
                    {
                        if (entry.SettingType == typeof(bool))
                            defValStr = (bool)entry.DefaultValue ? LocalizationHelper.T("ENABLED", "ВКЛЮЧЕНО", "УВІМКНЕНО", "HABILITADO") : LocalizationHelper.T("DISABLED", "ВЫКЛЮЧЕНО", "ВИМКНЕНО", "DESACTIVADO");
                        else if (entry.SettingType == typeof(OptimizationPreset))
                            defValStr = AutoOptimizationManager.GetLocalizedPresetName((OptimizationPreset)entry.DefaultValue);
                        else
                            defValStr = entry.DefaultValue.ToString();
                    }

                    // Branch order matters: KeyCode is an enum, so it has to be tested before
                    // IsEnum or it would get the cycling toggle, and the preset test comes first
                    // so presets always get their own button.
                    Action refreshControl = null;

                    if (entry.SettingType == typeof(OptimizationPreset))
                    {
                        refreshControl = CreatePresetToggleButton(rowGo.transform, (ConfigEntry<OptimizationPreset>)entry);
                    }
                    else if (entry.SettingType == typeof(bool))
                    {
                        refreshControl = CreateBoolToggle(rowGo.transform, (ConfigEntry<bool>)entry);
                    }
                    else if (entry.SettingType == typeof(KeyCode))
                    {
                        refreshControl = CreateKeybindButton(rowGo.transform, entry);
                    }
                    else if (entry.SettingType.IsEnum)
                    {
                        refreshControl = CreateEnumToggle(rowGo.transform, entry);
                    }
                    else if (entry.SettingType == typeof(float) || entry.SettingType == typeof(int) || entry.SettingType == typeof(string))
                    {
                        refreshControl = CreateInputField(rowGo.transform, entry);
                    }

                    // Types outside these branches get only a label and a reset button, and no
                    // repaint delegate is registered for them.
                    if (refreshControl != null)
                    {
                        _uiRefreshCallbacks.Add(refreshControl);
                    }

                    // The reset button receives this row's repaint delegate, so it can redraw just
                    // its own control.
                    CreateResetButton(rowGo.transform, entry, defValStr, refreshControl);
                }
            }
        }

        /// <summary>
        /// Cycles Normal → Potato → High → Normal, and any other current value goes to Normal. The
        /// new value goes through ApplyPreset instead of being written to the entry, and the label
        /// is read back from entry.Value, so it shows whatever ApplyPreset leaves there.
        /// </summary>
        private static Action CreatePresetToggleButton(Transform parent, ConfigEntry<OptimizationPreset> entry)
        {
            var btnRect = MakeRect("PresetBtn", parent, new Color(0.85f, 0.55f, 0.15f, 1f));
            var btnLayout = btnRect.AddComponent<LayoutElement>();
            btnLayout.minWidth = 220f;
            btnLayout.preferredWidth = 220f;
            btnLayout.flexibleWidth = 0f;

            var txt = MakeText("Txt", btnRect.transform, AutoOptimizationManager.GetLocalizedPresetName(entry.Value), 14, Color.white, FontStyle.Bold);
            var button = btnRect.AddComponent<Button>();

            Action updateUI = () => txt.text = AutoOptimizationManager.GetLocalizedPresetName(entry.Value);

            button.onClick.AddListener(() =>
            {
                OptimizationPreset nextPreset;
                var current = entry.Value;
                if (current == OptimizationPreset.Normal) nextPreset = OptimizationPreset.Potato;
                else if (current == OptimizationPreset.Potato) nextPreset = OptimizationPreset.High;
                else nextPreset = OptimizationPreset.Normal;

                AutoOptimizationManager.ApplyPreset(nextPreset, false);
                updateUI();
                // Repaints every row after the preset is applied, so the controls of other entries
                // redraw from their current values.
                RefreshAllUIElements();
            });

            return updateUI;
        }

        /// <summary>
        /// Builds the 32x32 reset button. Its tooltip text is fixed at creation from defValStr. The
        /// click does nothing when the default is null, routes presets through ApplyPreset and a
        /// full repaint like the preset button does, and otherwise writes the default and repaints
        /// only this row.
        /// </summary>
        private static void CreateResetButton(Transform parent, ConfigEntryBase entry, string defValStr, Action refreshControl)
        {
            var resetDefBtn = MakeRect("ResetBtn", parent, new Color(0.18f, 0.45f, 0.85f, 1f));
            var resetLayout = resetDefBtn.AddComponent<LayoutElement>();
            resetLayout.minWidth = 32f;
            resetLayout.preferredWidth = 32f;
            resetLayout.minHeight = 32f;
            resetLayout.preferredHeight = 32f;
            resetLayout.flexibleWidth = 0f;

            var arrowTxt = MakeText("ArrowTxt", resetDefBtn.transform, "↺", 18, Color.white, FontStyle.Bold);
            arrowTxt.alignment = TextAnchor.MiddleCenter;

            var resetTooltip = resetDefBtn.AddComponent<VPOTooltipTrigger>();
            resetTooltip.Description = LocalizationHelper.T(
                $"Reset to default: {defValStr}",
                $"Сбросить на значение по умолчанию: {defValStr}",
                $"Скинути на стандартне значення: {defValStr}",
                $"Restablecer al valor predeterminado: {defValStr}");

            var resetButtonComp = resetDefBtn.AddComponent<Button>();
            resetButtonComp.onClick.AddListener(() =>
            {
                if (entry.DefaultValue != null)
                {
                    if (entry.SettingType == typeof(OptimizationPreset))
                    {
                        AutoOptimizationManager.ApplyPreset((OptimizationPreset)entry.DefaultValue, false);
                        RefreshAllUIElements();
                    }
                    else
                    {
                        entry.BoxedValue = entry.DefaultValue;
                        // For types that have no control, refreshControl is null, but the value is
                        // still reset.
                        refreshControl?.Invoke();
                    }
                }
            });
        }

        /// <summary>
        /// The green or red color and the label both come from entry.Value, so the returned
        /// delegate also serves as this row's repaint after a reset or a preset change.
        /// </summary>
        private static Action CreateBoolToggle(Transform parent, ConfigEntry<bool> entry)
        {
            var btnGo = MakeRect("ToggleBtn", parent, entry.Value ? new Color(0.2f, 0.6f, 0.2f) : new Color(0.6f, 0.2f, 0.2f));
            var btnLayout = btnGo.AddComponent<LayoutElement>();
            btnLayout.minWidth = 180f;
            btnLayout.preferredWidth = 180f;
            btnLayout.flexibleWidth = 0f;

            string enabledStr = LocalizationHelper.T("ENABLED", "ВКЛЮЧЕНО", "УВІМКНЕНО", "HABILITADO");
            string disabledStr = LocalizationHelper.T("DISABLED", "ВЫКЛЮЧЕНО", "ВИМКНЕНО", "DESACTIVADO");

            var txt = MakeText("Txt", btnGo.transform, entry.Value ? enabledStr : disabledStr, 15, Color.white, FontStyle.Bold);
            var button = btnGo.AddComponent<Button>();

            Action updateUI = () =>
            {
                btnGo.GetComponent<Image>().color = entry.Value ? new Color(0.2f, 0.6f, 0.2f) : new Color(0.6f, 0.2f, 0.2f);
                txt.text = entry.Value ? enabledStr : disabledStr;
            };

            button.onClick.AddListener(() =>
            {
                entry.Value = !entry.Value;
                updateUI();
            });

            return updateUI;
        }

        /// <summary>
        /// Shows the key name in upper case, or "NONE" when the value is null. A click tints the
        /// button lighter and passes the entry, the label and a completion callback to the
        /// VPOKeyBindListener on the same object; the callback restores the normal look from the
        /// stored value.
        /// </summary>
        private static Action CreateKeybindButton(Transform parent, ConfigEntryBase entry)
        {
            var btnGo = MakeRect("KeybindBtn", parent, new Color(0.2f, 0.22f, 0.28f, 1f));
            var btnLayout = btnGo.AddComponent<LayoutElement>();
            btnLayout.minWidth = 180f;
            btnLayout.preferredWidth = 180f;
            btnLayout.flexibleWidth = 0f;

            string initialKeyStr = entry.BoxedValue?.ToString().ToUpper() ?? "NONE";
            var txt = MakeText("Txt", btnGo.transform, initialKeyStr, 14, Color.white, FontStyle.Bold);
            var button = btnGo.AddComponent<Button>();

            var listener = btnGo.AddComponent<VPOKeyBindListener>();

            Action updateUI = () =>
            {
                txt.text = entry.BoxedValue?.ToString().ToUpper() ?? "NONE";
                txt.color = Color.white;
                btnGo.GetComponent<Image>().color = new Color(0.2f, 0.22f, 0.28f, 1f);
            };

            button.onClick.AddListener(() =>
            {
                btnGo.GetComponent<Image>().color = new Color(0.32f, 0.36f, 0.48f, 1f);
                listener.StartListening(entry, txt, () => { updateUI(); });
            });

            return updateUI;
        }

        /// <summary>
        /// A click advances to the next value in the order returned by Enum.GetValues and wraps
        /// around: with values [A, B, C] and current C, the index becomes (2 + 1) % 3 = 0, giving
        /// A. A value that is not defined gives IndexOf -1, so the next one is the first value.
        /// </summary>
        private static Action CreateEnumToggle(Transform parent, ConfigEntryBase entry)
        {
            var btnGo = MakeRect("EnumBtn", parent, new Color(0.2f, 0.4f, 0.7f, 1f));
            var btnLayout = btnGo.AddComponent<LayoutElement>();
            btnLayout.minWidth = 180f;
            btnLayout.preferredWidth = 180f;
            btnLayout.flexibleWidth = 0f;

            string val = entry.BoxedValue?.ToString().ToUpper() ?? "";
            var txt = MakeText("Txt", btnGo.transform, val, 15, Color.white, FontStyle.Bold);
            var button = btnGo.AddComponent<Button>();

            Action updateUI = () => txt.text = entry.BoxedValue?.ToString().ToUpper() ?? "";

            button.onClick.AddListener(() =>
            {
                var values = Enum.GetValues(entry.SettingType);
                int currentIndex = Array.IndexOf(values, entry.BoxedValue);
                int nextIndex = (currentIndex + 1) % values.Length;
                var nextValue = values.GetValue(nextIndex);

                entry.BoxedValue = nextValue;
                updateUI();
            });

            return updateUI;
        }

        /// <summary>
        /// Text is written with the invariant culture so that it matches the culture onEndEdit
        /// parses with. contentType limits what can be typed for ints and floats, and only those
        /// two types get stepper buttons. The returned delegate rewrites the field from the stored
        /// value.
        /// </summary>
        private static Action CreateInputField(Transform parent, ConfigEntryBase entry)
        {
            bool showSteppers = (entry.SettingType == typeof(int) || entry.SettingType == typeof(float));

            var containerRect = MakeRect("InputContainer", parent, Color.clear);
            var containerLayout = containerRect.AddComponent<LayoutElement>();
            containerLayout.minWidth = 180f;
            containerLayout.preferredWidth = 180f;
            containerLayout.flexibleWidth = 0f;

            var contLayout = containerRect.AddComponent<HorizontalLayoutGroup>();
            contLayout.childControlWidth = true;
            contLayout.childControlHeight = true;
            contLayout.childForceExpandWidth = false;
            contLayout.childForceExpandHeight = true;
            contLayout.spacing = 3f;

            var inputBg = MakeRect("InputBg", containerRect.transform, new Color(0, 0, 0, 0.8f));
            var inputBgLayout = inputBg.AddComponent<LayoutElement>();
            inputBgLayout.flexibleWidth = 1f;

            string currentStr = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
            var inputText = MakeText("Text", inputBg.transform, currentStr, 15, Color.white, FontStyle.Normal);
            inputText.alignment = TextAnchor.MiddleCenter;

            var inputField = inputBg.AddComponent<InputField>();
            inputField.textComponent = inputText;
            inputField.text = currentStr;

            if (entry.SettingType == typeof(int)) inputField.contentType = InputField.ContentType.IntegerNumber;
            else if (entry.SettingType == typeof(float)) inputField.contentType = InputField.ContentType.DecimalNumber;

            inputField.onEndEdit.AddListener(val =>
            {
                // Input that does not parse, or a type not handled here, puts the field back to
                // the stored value so the text never differs from the config. Floats are written
                // and parsed with the invariant culture, so "1.5" is read the same in every locale.
                if (entry.SettingType == typeof(int) && int.TryParse(val, out int i)) entry.BoxedValue = i;
                else if (entry.SettingType == typeof(float) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) entry.BoxedValue = f;
                else if (entry.SettingType == typeof(string)) entry.BoxedValue = val;
                else inputField.text = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
            });

            // A 24-unit column whose vertical layout splits its height between the up and down
            // buttons.
            if (showSteppers)
            {
                var stepCol = MakeRect("StepperCol", containerRect.transform, Color.clear);
                var stepColLayout = stepCol.AddComponent<LayoutElement>();
                stepColLayout.minWidth = 24f;
                stepColLayout.preferredWidth = 24f;
                stepColLayout.flexibleWidth = 0f;

                var scLayout = stepCol.AddComponent<VerticalLayoutGroup>();
                scLayout.childControlWidth = true;
                scLayout.childControlHeight = true;
                scLayout.childForceExpandWidth = true;
                scLayout.childForceExpandHeight = true;
                scLayout.spacing = 2f;

                var upBtn = MakeRect("UpBtn", stepCol.transform, new Color(0.22f, 0.22f, 0.22f, 0.95f));
                var upTxt = MakeText("UpTxt", upBtn.transform, "▲", 9, Color.white);
                upTxt.alignment = TextAnchor.MiddleCenter;
                // Up passes +1 and down passes -1; StepValue decides the step size.
                upBtn.AddComponent<Button>().onClick.AddListener(() => StepValue(entry, inputField, +1f));

                var downBtn = MakeRect("DownBtn", stepCol.transform, new Color(0.22f, 0.22f, 0.22f, 0.95f));
                var downTxt = MakeText("DownTxt", downBtn.transform, "▼", 9, Color.white);
                downTxt.alignment = TextAnchor.MiddleCenter;
                downBtn.AddComponent<Button>().onClick.AddListener(() => StepValue(entry, inputField, -1f));
            }

            return () => { inputField.text = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture); };
        }

        /// <summary>
        /// The base value is the field's text, which may be typed but not yet committed, and it
        /// falls back to the stored value when the text does not parse, or to 0 when that is not of
        /// the right type. Each step writes the entry and the field together, so the two stay in
        /// step.
        /// </summary>
        private static void StepValue(ConfigEntryBase entry, InputField inputField, float direction)
        {
            if (entry.SettingType == typeof(int))
            {
                int currentVal = 0;
                if (!int.TryParse(inputField.text, out currentVal) && entry.BoxedValue is int v) currentVal = v;

                int step = 1;
                int nextVal = currentVal + (int)(direction * step);

                var acceptableRange = entry.Description?.AcceptableValues as AcceptableValueRange<int>;
                // Clamped only when the entry declares an int range; with range 0..7 and text "7",
                // up gives 8, which is clamped to 7.
                if (acceptableRange != null) nextVal = Mathf.Clamp(nextVal, acceptableRange.MinValue, acceptableRange.MaxValue);

                entry.BoxedValue = nextVal;
                inputField.text = nextVal.ToString();
            }
            else if (entry.SettingType == typeof(float))
            {
                float currentVal = 0f;
                if (!float.TryParse(inputField.text, NumberStyles.Float, CultureInfo.InvariantCulture, out currentVal) && entry.BoxedValue is float v) currentVal = v;

                float step = 0.1f;
                // Uses a step of 0.1, or 0.01 near zero: 0.2 down gives 0.1, and since |0.1| <
                // 0.15 the next step down is 0.01, giving 0.09. Going up from 0.14 gives 0.15,
                // after which steps are 0.1 again.
                if (Mathf.Abs(currentVal) < 0.15f) step = 0.01f;

                // Rounding to three places trims the drift of repeated float addition, so 0.1 +
                // 0.2 is stored as 0.3.
                float nextVal = (float)Math.Round(currentVal + (direction * step), 3);

                var acceptableRange = entry.Description?.AcceptableValues as AcceptableValueRange<float>;
                if (acceptableRange != null)
                {
                    nextVal = Mathf.Clamp(nextVal, acceptableRange.MinValue, acceptableRange.MaxValue);
                    // Rounded again because the range bounds themselves may carry more than three
                    // decimal places.
                    nextVal = (float)Math.Round(nextVal, 3);
                }

                entry.BoxedValue = nextVal;
                // Written with the invariant culture so that onEndEdit and the next step parse it
                // back identically.
                inputField.text = nextVal.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Builds the panel hidden. The top-left pivot makes its position its top-left corner.
        /// </summary>
        private static void CreateTooltipUI(Transform parent)
        {
            _tooltipGO = MakeRect("VPOTooltipPanel", parent, new Color(0.08f, 0.08f, 0.08f, 0.95f));
            _tooltipGO.SetActive(false);

            var rt = _tooltipGO.GetComponent<RectTransform>();
            rt.pivot = new Vector2(0f, 1f);

            var tooltipOutline = _tooltipGO.AddComponent<Outline>();
            tooltipOutline.effectColor = new Color(0.4f, 0.4f, 0.4f, 0.9f);
            tooltipOutline.effectDistance = new Vector2(1, -1);

            var tLayout = _tooltipGO.AddComponent<VerticalLayoutGroup>();
            tLayout.padding = new RectOffset(12, 12, 10, 10);
            tLayout.childControlWidth = true;
            tLayout.childControlHeight = true;

            var tFitter = _tooltipGO.AddComponent<ContentSizeFitter>();
            tFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            tFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var tSize = _tooltipGO.AddComponent<LayoutElement>();
            // This LayoutElement's preferred width outranks the layout group's, so the fitter
            // fixes the width at 380 and the text wraps to it, while the height grows with the
            // text.
            tSize.preferredWidth = 380f;

            _tooltipText = MakeText("TooltipText", _tooltipGO.transform, "", 14, new Color(0.9f, 0.9f, 0.9f, 1f), FontStyle.Normal);
            _tooltipText.alignment = TextAnchor.MiddleLeft;
            _tooltipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tooltipText.verticalOverflow = VerticalWrapMode.Overflow;

            _tooltipGO.AddComponent<VPOTooltipFollower>();
        }

        /// <summary>
        /// Does nothing while the menu is closed, because the references are null then.
        /// SetAsLastSibling keeps the panel drawn above every other child of the canvas.
        /// </summary>
        public static void ShowTooltip(string text)
        {
            if (_tooltipGO == null || _tooltipText == null) return;
            _tooltipText.text = text;
            _tooltipGO.SetActive(true);
            _tooltipGO.transform.SetAsLastSibling();
        }

        public static void HideTooltip()
        {
            if (_tooltipGO != null)
            {
                _tooltipGO.SetActive(false);
            }
        }

        /// <summary>
        /// Tooltip references are dropped first, so later ShowTooltip calls are no-ops. Destroy
        /// takes effect at the end of the frame. Resetting the flag here keeps it correct when this
        /// is reached without going through ToggleSettingsMenu.
        /// </summary>
        private static void CloseMenu()
        {
            HideTooltip();
            _tooltipGO = null;
            _tooltipText = null;

            if (_settingsCanvas != null)
            {
                UnityEngine.Object.Destroy(_settingsCanvas);
                _settingsCanvas = null;
            }
            _isMenuOpen = false;
        }

        #endregion

        #region UI UTILITIES

        /// <summary>
        /// Each rect gets an Image, even a clear one, and adding the Image also gives the object a
        /// RectTransform. Passing false to SetParent keeps the local values instead of preserving
        /// world position.
        /// </summary>
        public static GameObject MakeRect(string name, Transform parent, Color color)
        {
            var go = new GameObject(name) { layer = 5 };
            go.transform.SetParent(parent, false);
            go.AddComponent<Image>().color = color;
            return go;
        }

        /// <summary>
        /// The text stretches to fill its parent with zero offsets and is centered by default;
        /// callers change the alignment afterwards where needed. The font is looked up again on
        /// each call.
        /// </summary>
        public static Text MakeText(string name, Transform parent, string text, int size, Color color, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name);
            go.layer = 5;
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = GetValheimFont();
            t.fontSize = size;
            t.color = color;
            t.fontStyle = style;
            t.alignment = TextAnchor.MiddleCenter;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            return t;
        }

        /// <summary>
        /// When the anchors coincide, sizeDelta is the absolute size; when they differ, it is how
        /// much larger or smaller than the anchored area the rect is.
        /// </summary>
        public static void SetRect(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta, Vector2 anchoredPos)
        {
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.sizeDelta = sizeDelta;
            rt.anchoredPosition = anchoredPos;
        }

        /// <summary>
        /// Scans every loaded Font object on each call and returns the first whose name contains
        /// "Averia", falling back to Unity's built-in Arial when none is loaded.
        /// </summary>
        public static Font GetValheimFont()
        {
            var fonts = UnityEngine.Object.FindObjectsByType<Font>(FindObjectsSortMode.None);
            foreach (var f in fonts)
            {
                if (f != null && f.name.Contains("Averia")) return f;
            }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        #endregion
    }
}
