/*
 * Holds the main window's settings page, language switching, hotkey saving, and the switch between
 * a normal sizable window and a borderless, always-on-top overlay with an optional click-through
 * watch mode. Most methods share the flags overlayEnabled, settingsOpen, watchMode, selected and
 * overlayPage, so order matters. SetOverlayEnabled closes settings before entering overlay and
 * leaves watch mode before leaving it. SetSettingsOpen drops watch mode and fullscreen video
 * before showing settings. After a mode change, every WebView pane's controller is attached to its
 * host handle again and the pane's bounds and visibility are refreshed. Settings edits stay in the
 * controls until ApplyShortcuts commits them to fields and a file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Vision;
using Hotkeys;
using Widgets;

namespace Automation
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Native user32 and dwmapi entry points for window styles, focus changes, DWM attributes
        /// and window dragging; they act on Handle, so the style and DWM helpers return early while
        /// no handle exists.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern IntPtr SetWindowLongPtrW(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [DllImport("user32.dll")]
        static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern IntPtr SetActiveWindow(IntPtr hWnd);
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Builds the hidden settings panel as a top-down, scrollable flow; SetSettingsOpen later
        /// makes it visible. Controls are seeded from the current fields. Edits reach those fields
        /// only through Save (ApplyShortcuts), apart from the language choice, which applies at
        /// once, and the opacity slider, which only previews.
        /// </summary>
        void BuildSettingsPage()
        {
            settingsPage = new Panel { Dock = DockStyle.Fill, BackColor = background, Visible = false,
                Padding = new Padding(8, 12, 0, 0) };
            var panel = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true
            };
            panel.Controls.Add(new Label { Text = Localizer.Translate("НАСТРОЙКИ ОВЕРЛЕЯ"), AutoSize = true, ForeColor = gold, Font = Theme.CreateUiFont(18), Margin = new Padding(0, 0, 0, 22) });
            panel.Controls.Add(new Label { Text = Localizer.Translate("Язык приложения"), AutoSize = true, Margin = new Padding(0, 0, 0, 8) });
            languageChoice = new RoundedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 290, Margin = new Padding(0, 0, 0, 18) };
            languageChoice.Items.AddRange(Localizer.Names);
            // If the current code is missing from Codes, IndexOf gives -1 and the box starts with
            // no selection, which ChangeLanguage ignores.
            languageChoice.SelectedIndex = Array.IndexOf(Localizer.Codes, Localizer.Code);
            // Subscribed after the initial selection is set, so building the page does not fire a
            // language change.
            languageChoice.SelectedIndexChanged += delegate { ChangeLanguage(); };
            panel.Controls.Add(languageChoice);
            shortcutOn = new SwitchCheckBox { Text = Localizer.Translate("Горячие клавиши оверлея"), AutoSize = true, Checked = shortcutEnabled,
                Margin = new Padding(0, 0, 0, 18) };
            panel.Controls.Add(shortcutOn);
            panel.Controls.Add(new Label { Text = Localizer.Translate("Показать / скрыть оверлей из игры"), AutoSize = true, Margin = new Padding(0, 0, 0, 10) });
            var shortcutRow = new FlowLayoutPanel { Width = 650, Height = 42, WrapContents = false, Margin = new Padding(0) };
            showModifiers = new HotkeyBox(true, shortcutModifiers);
            showKey = new HotkeyBox(false, shortcutKey);
            shortcutRow.Controls.AddRange(new Control[] { showModifiers,
                new Label { Text = "+", Width = 32, Height = 36, TextAlign = ContentAlignment.MiddleCenter },
                showKey });
            panel.Controls.Add(shortcutRow);
            panel.Controls.Add(new Label { Text = Localizer.Translate("Следующий сайт в оверлее (по кругу)"), AutoSize = true, Margin = new Padding(0, 14, 0, 10) });
            var cycleRow = new FlowLayoutPanel { Width = 650, Height = 42, WrapContents = false, Margin = new Padding(0) };
            cycleModifiersField = new HotkeyBox(true, cycleModifiers);
            cycleKeyField = new HotkeyBox(false, cycleKey);
            cycleRow.Controls.AddRange(new Control[] { cycleModifiersField,
                new Label { Text = "+", Width = 32, Height = 36, TextAlign = ContentAlignment.MiddleCenter },
                cycleKeyField });
            panel.Controls.Add(cycleRow);
            panel.Controls.Add(new Label { Text = Localizer.Translate("Только просмотр: клики сквозь окно"), AutoSize = true, Margin = new Padding(0, 14, 0, 10) });
            var watchRow = new FlowLayoutPanel { Width = 650, Height = 42, WrapContents = false, Margin = new Padding(0) };
            watchModifiersField = new HotkeyBox(true, watchModifiers);
            watchKeyField = new HotkeyBox(false, watchKey);
            watchRow.Controls.AddRange(new Control[] { watchModifiersField,
                new Label { Text = "+", Width = 32, Height = 36, TextAlign = ContentAlignment.MiddleCenter },
                watchKeyField });
            panel.Controls.Add(watchRow);
            // While any of the six hotkey boxes has focus, only the show/hide hotkey is
            // unregistered, so pressing that combination is captured by the box instead of
            // toggling the overlay. On leave, the saved combination is registered again, not the
            // one being edited; cycle and watch hotkeys stay registered throughout.
            foreach (HotkeyBox field in new HotkeyBox[] { showModifiers, showKey, cycleModifiersField, cycleKeyField,
                                              watchModifiersField, watchKeyField })
            {
                field.Enter += delegate { if (shortcut != null) shortcut.ApplyShortcut(false, 0, 0); };
                field.Leave += delegate
                {
                    if (shortcut != null) shortcut.ApplyShortcut(shortcutEnabled, shortcutModifiers, shortcutKey);
                };
            }
            panel.Controls.Add(new Label { Text = Localizer.Translate("Окно в оверлее"), AutoSize = true, Margin = new Padding(0, 16, 0, 8) });
            overlayPageChoice = new RoundedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 290 };
            foreach (string name in Names) overlayPageChoice.Items.Add(Localizer.Translate(name));
            overlayPageChoice.SelectedIndex = overlayPage;
            panel.Controls.Add(overlayPageChoice);
            // The slider stores transparency while the field stores opacity: overlayOpacity 85
            // shows as slider value 15 and label "15%". Maximum 70 keeps saved opacity at 30 or
            // more.
            opacityLabel = new Label { Text = Localizer.Translate("Прозрачность: ") + (100 - overlayOpacity) + "%",
                AutoSize = true, Margin = new Padding(0, 16, 0, 6) };
            panel.Controls.Add(opacityLabel);
            opacityChoice = new TrackBar { Minimum = 0, Maximum = 70, Value = 100 - overlayOpacity, TickFrequency = 10, Width = 380, Height = 44 };
            opacityChoice.ValueChanged += delegate
            {
                opacityLabel.Text = Localizer.Translate("Прозрачность: ") + opacityChoice.Value + "%";
                // Preview only: in overlay mode the window opacity follows the slider at once,
                // e.g. value 15 gives Opacity 0.85, but overlayOpacity changes only on save.
                if (overlayEnabled) Opacity = (100 - opacityChoice.Value) / 100.0;
            };
            panel.Controls.Add(opacityChoice);
            // The icon and stash controls are added before the theme pass below, so they are
            // themed with the rest of the panel.
            AddOverlayIconControls(panel);
            AddStashControls(panel);
            Button save = CreateButton(Localizer.Translate("Сохранить"), 150);
            save.Click += delegate { ApplyShortcuts(); };
            panel.Controls.Add(save);
            settingsMessage = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(0, 16, 0, 18), ForeColor = gold };
            panel.Controls.Add(settingsMessage);
            panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(700, 0),
                Text = Localizer.Translate("Запустите приложение перед игрой. Первое нажатие открывает оверлей, повторное скрывает его. Страницы и фильтры остаются открытыми.\n\nДля игры выберите «Окно без рамки» или оконный режим.\n\nПеретаскивание — за PoE HUB, изменение размера — за нижний правый угол. Закрытие приложения отключает горячую клавишу. Значок в трее позволяет снова открыть окно.")
            });
            settingsPage.Controls.Add(panel);
            content.Controls.Add(settingsPage);
            // The theme pass runs before the BuildSettingsPage(panel) overload, so controls that
            // overload adds afterwards are not reached by this pass.
            ApplyControlTheme(panel);
            BuildSettingsPage(panel);
        }

        /// <summary>
        /// Recursively restyles every descendant by control type; labels already gold (headings,
        /// the settings message) keep their colour, and every other label gets the text colour.
        /// </summary>
        void ApplyControlTheme(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is CheckBox)
                {
                    var check = (CheckBox)child;
                    check.FlatStyle = FlatStyle.Flat;
                    check.ForeColor = Theme.Text;
                }
                if (child is RoundedComboBox)
                {
                    child.BackColor = Theme.Surface;
                    child.ForeColor = Theme.Gold;
                }
                if (child is TrackBar)
                {
                    child.BackColor = Theme.Panel;
                    ((TrackBar)child).TickStyle = TickStyle.None;
                }
                if (child is Label && child.ForeColor != gold) child.ForeColor = Theme.Text;
                ApplyControlTheme(child);
            }
        }

        /// <summary>
        /// Translation maps each visible text from the old language to the new one, so oldCode must
        /// be read before Localizer.Code changes. Tray menu items are outside the control tree and
        /// are translated separately. The chosen code is written to Localizer.FilePath unless
        /// testing. A write failure is only reported in settingsMessage, and the new language stays
        /// applied.
        /// </summary>
        void ChangeLanguage()
        {
            if (languageChoice.SelectedIndex < 0) return;
            string oldCode = Localizer.Code;
            Localizer.Code = Localizer.Codes[languageChoice.SelectedIndex];
            ApplyLanguage(this, oldCode);
            if (stashTracker != null) { stashTracker.RebuildMarketUi(); SyncStashSettings(); }
            UpdateOverlayIconLabels();
            if (overlayNavigation != null) overlayNavigation.ApplyLabels(Names);
            if (tray != null && tray.ContextMenuStrip != null) foreach (ToolStripItem item in tray.ContextMenuStrip.Items)
                item.Text = Localizer.TranslateFrom(item.Text, oldCode);
            if (!testing)
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Localizer.FilePath));
                    File.WriteAllText(Localizer.FilePath, Localizer.Code);
                }
                catch (Exception error) { settingsMessage.Text = Localizer.Translate("Не удалось сохранить настройку: ") + error.Message; }
            UpdateHeading();
            Invalidate(true);
        }

        /// <summary>
        /// Walks the control tree depth-first. languageChoice is skipped because its items are the
        /// language names themselves, and craftTracker translates its own texts. Text boxes keep
        /// their contents. Combo box items are replaced one by one and the previous SelectedIndex
        /// is set back afterwards, so the chosen entry does not change.
        /// </summary>
        void ApplyLanguage(Control control, string oldCode)
        {
            foreach (Control child in control.Controls)
            {
                if (child == languageChoice) continue;
                if (child == craftTracker)
                {
                    craftTracker.ApplyTexts();
                    continue;
                }
                RoundedComboBox choice = child as RoundedComboBox;
                if (choice != null)
                {
                    int selectedIndex = choice.SelectedIndex;
                    for (int i = 0; i < choice.Items.Count; i++)
                        if (choice.Items[i] is string) choice.Items[i] = Localizer.TranslateFrom((string)choice.Items[i], oldCode);
                    choice.SelectedIndex = selectedIndex;
                }
                else if (!(child is TextBox)) child.Text = Localizer.TranslateFrom(child.Text, oldCode);
                if (child.AccessibleName != null)
                    child.AccessibleName = Localizer.TranslateFrom(child.AccessibleName, oldCode);
                ApplyLanguage(child, oldCode);
            }
        }

        /// <summary>
        /// The transition is requested before any state changes, so TryBeginShellTransition still
        /// sees the old page and settings state. Opening also leaves watch mode, leaves fullscreen
        /// video and unchecks the overlay toggle.
        /// </summary>
        void SetSettingsOpen(bool open)
        {
            bool animate = TryBeginShellTransition(selected, open);
            if (open && watchMode) SetWatchMode(false);
            if (open) SetVideoFullscreen(false);
            if (open && overlayEnabled) overlayToggle.Checked = false;
            settingsOpen = open;
            settingsPage.Visible = open;
            browserTools.Visible = !open && !overlayEnabled && !videoFullscreen && !Current.IsLocal;
            // In overlay mode settings are shown fully opaque; closing restores the saved opacity,
            // e.g. overlayOpacity 85 gives 0.85.
            if (overlayEnabled) Opacity = open ? 1 : overlayOpacity / 100.0;
            foreach (WebViewPane page in pages) page.UpdateVisibility(!open && page == Current);
            settingsButton.BackColor = open ? Color.FromArgb(77, 62, 40) : Theme.Surface;
            // While the shell animation runs, the z-order is left to it instead of being set here.
            if (!shellAnimating)
            {
                if (open) settingsPage.BringToFront();
                else Current.Host.BringToFront();
            }
            if (!open) EnsureBrowserCreated();
            UpdatePageVisibility();
            UpdateHeading();
            UpdateOverlayNavigation();
            StartSlideAnimation(animate);
        }

        /// <summary>
        /// All three combinations are validated and checked for distinctness before anything is
        /// registered. They are then registered in the order watch, cycle, show. On any
        /// registration failure, the ones already changed are registered again with their saved
        /// values, and none of the fields change. Fields and the settings file are updated only
        /// after all three succeed.
        /// </summary>
        void ApplyShortcuts()
        {
            uint newModifiers = showModifiers.Value, newKey = showKey.Value;
            if (!IsValidShortcut(newModifiers, newKey))
            {
                settingsMessage.Text = Localizer.Translate("Выберите Ctrl, Alt или Shift и основную клавишу."); return;
            }
            uint newCycleModifiers = cycleModifiersField.Value, newCycleKey = cycleKeyField.Value;
            if (!IsValidShortcut(newCycleModifiers, newCycleKey))
            {
                settingsMessage.Text = Localizer.Translate("Выберите сочетание для переключения сайтов."); return;
            }
            // Show/hide and cycle must differ; the check further down also keeps watch distinct
            // from both.
            if (newCycleModifiers == newModifiers && newCycleKey == newKey)
            {
                settingsMessage.Text = Localizer.Translate("Для вызова и переключения выберите разные сочетания."); return;
            }
            uint newWatchModifiers = watchModifiersField.Value, newWatchKey = watchKeyField.Value;
            if (!IsValidShortcut(newWatchModifiers, newWatchKey))
            {
                settingsMessage.Text = Localizer.Translate("Выберите Ctrl, Alt или Shift и основную клавишу."); return;
            }
            if (newWatchModifiers == newModifiers && newWatchKey == newKey ||
                newWatchModifiers == newCycleModifiers && newWatchKey == newCycleKey)
            {
                settingsMessage.Text = Localizer.Translate("Для вызова и переключения выберите разные сочетания."); return;
            }
            // shortcutOn.Checked is passed for all three, so the enable switch turns every overlay
            // hotkey on or off together.
            if (watchShortcut != null && !watchShortcut.ApplyShortcut(shortcutOn.Checked, newWatchModifiers, newWatchKey))
            {
                settingsMessage.Text = Localizer.Translate("Не удалось зарегистрировать сочетание. Код Windows: ") + watchShortcut.LastError; return;
            }
            if (cycleShortcut != null && !cycleShortcut.ApplyShortcut(shortcutOn.Checked, newCycleModifiers, newCycleKey))
            {
                // Rolls watch back to its saved combination, because it was already switched
                // before cycle failed.
                if (watchShortcut != null) watchShortcut.ApplyShortcut(shortcutEnabled, watchModifiers, watchKey);
                settingsMessage.Text = Localizer.Translate("Переключение сайтов: сочетание недоступно. Код Windows: ") + cycleShortcut.LastError; return;
            }
            if (shortcut != null && !shortcut.ApplyShortcut(shortcutOn.Checked, newModifiers, newKey))
            {
                // Show/hide failed after cycle and watch were switched, so both are restored to
                // their saved values.
                if (cycleShortcut != null) cycleShortcut.ApplyShortcut(shortcutEnabled, cycleModifiers, cycleKey);
                if (watchShortcut != null) watchShortcut.ApplyShortcut(shortcutEnabled, watchModifiers, watchKey);
                // The hint about the old combination still working is added only when the
                // show/hide hotkey reports it is still registered.
                settingsMessage.Text = GetShortcutError() + (shortcut.IsRegistered ? Localizer.Translate(" Прежнее сочетание продолжает работать.") : ""); return;
            }
            shortcutEnabled = shortcutOn.Checked;
            shortcutModifiers = newModifiers;
            shortcutKey = newKey;
            cycleModifiers = newCycleModifiers;
            cycleKey = newCycleKey;
            watchModifiers = newWatchModifiers; watchKey = newWatchKey;
            // Inverts the slider back to opacity: slider 15 is saved as 85.
            overlayOpacity = 100 - opacityChoice.Value;
            overlayPage = overlayPageChoice.SelectedIndex;
            overlayIconSize = overlayIconSizeChoice.Value;
            overlayIconTransparency = overlayIconTransparencyChoice.Value;
            overlayIconEdge = (DockSide)overlayIconEdgeChoice.SelectedIndex;
            // In overlay mode the chosen page is shown at once; otherwise only the overlay
            // navigation is refreshed.
            if (overlayEnabled) RefreshOverlayPage();
            else UpdateOverlayNavigation();
            try
            {
                if (!testing)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPath));
                    // Line order is the file format, read by position: enabled flag, show
                    // modifiers and key, opacity, page index, cycle pair, watch pair, a page tag,
                    // icon size, icon transparency, icon edge. The tag is a name for pages 6 and 7
                    // and the page URL otherwise, so Urls needs an entry for every other index.
                    File.WriteAllLines(ShortcutPath, new[] { shortcutEnabled ? "on" : "off",
                        newModifiers.ToString(), newKey.ToString(), overlayOpacity.ToString(),
                        overlayPage.ToString(), cycleModifiers.ToString(), cycleKey.ToString(),
                        watchModifiers.ToString(), watchKey.ToString(),
                        "page-v2:" + (overlayPage == 6 ? "stash" : overlayPage == 7 ? "craft" : Urls[overlayPage]),
                        overlayIconSize.ToString(), overlayIconTransparency.ToString(), ((int)overlayIconEdge).ToString() });
                }
                // Set even in testing, where nothing is written.
                settingsMessage.Text = shortcutEnabled
                    ? Localizer.Translate("Сохранено: ") + GetShortcutText() + Localizer.Translate(" — показать / скрыть оверлей.")
                    : Localizer.Translate("Вызов горячей клавишей выключен.");
                if (tray != null) tray.Text = "PoE Hub — " + (shortcutEnabled ? GetShortcutText() : Localizer.Translate("горячая клавиша выкл"));
            }
            catch (Exception error) { settingsMessage.Text = Localizer.Translate("Сочетание применено, но настройку сохранить не удалось: ") + error.Message; }
        }

        void ExitWatchAndShow()
        {
            SetWatchMode(false);
            ShowWindow();
        }

        void ExitApplication()
        {
            // Set before Close, so it is already true when the closing events raised by Close run.
            exitRequested = true;
            Close();
        }

        /// <summary>
        /// In watch mode the window is shown without being activated, so focus stays with the
        /// previous window; ShowWithoutActivation makes the same choice when a hidden form is
        /// shown.
        /// </summary>
        void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!watchMode) Activate();
            QueueBrowserLayout();
        }

        protected override bool ShowWithoutActivation { get { return watchMode; } }

        /// <summary>
        /// Watch mode toggles only in overlay mode with settings closed.
        /// </summary>
        void ToggleWatchMode()
        {
            if (overlayEnabled && !settingsOpen) SetWatchMode(!watchMode);
        }

        /// <summary>
        /// The value is forced to false outside overlay mode. When entering watch mode while this
        /// form has focus, focus goes back to the window recorded by ShowOrHideOverlay; if none was
        /// recorded, the active window is cleared instead.
        /// </summary>
        void SetWatchMode(bool value)
        {
            watchMode = value && overlayEnabled;
            ApplyWindowStyle();
            brand.ForeColor = watchMode ? Theme.Muted : gold;
            if (watchMode && GetForegroundWindow() == Handle)
            {
                if (previousForeground != IntPtr.Zero) SetForegroundWindow(previousForeground);
                else SetActiveWindow(IntPtr.Zero);
            }
        }

        /// <summary>
        /// Edits the extended style read with index -20. Watch mode ORs in three bits and then sets
        /// the alpha from Opacity with flag 2, e.g. Opacity 0.85 gives round(216.75) = 217. Leaving
        /// watch mode clears two of the bits and clears 0x00080000 only at full opacity (0.999 or
        /// more), so a translucent overlay keeps it.
        /// </summary>
        void ApplyWindowStyle()
        {
            if (!IsHandleCreated) return;
            long style = GetWindowLongPtrW(Handle, -20).ToInt64();
            if (watchMode)
            {
                SetWindowLongPtrW(Handle, -20, new IntPtr(style | 0x08000000L | 0x00080000L | 0x20L));
                SetLayeredWindowAttributes(Handle, 0, (byte)Math.Round(Opacity * 255), 2);
            }
            else
            {
                style &= ~(0x08000000L | 0x20L);
                if (Opacity >= 0.999) style &= ~0x00080000L;
                SetWindowLongPtrW(Handle, -20, new IntPtr(style));
            }
        }

        /// <summary>
        /// Wraps around: if pages holds 8 panes, page 7 moves to 0. Nothing happens while the
        /// window is hidden.
        /// </summary>
        void CycleOverlayPage()
        {
            if (Visible) SetOverlayPage((overlayPage + 1) % pages.Length);
        }

        /// <summary>
        /// Ignored while closing, outside overlay mode, with settings open, or when the window is
        /// hidden and not collapsed. Choosing the current page does nothing. The settings combo box
        /// is kept in step with the new page.
        /// </summary>
        void SetOverlayPage(int page)
        {
            if (closing || !overlayEnabled || ((!Visible && !overlayWindowCollapsed) || settingsOpen)) return;
            if (page == overlayPage) return;
            SetVideoFullscreen(false);
            overlayPage = page;
            overlayPageChoice.SelectedIndex = overlayPage;
            RefreshOverlayPage();
            UpdateUi();
        }

        /// <summary>
        /// The foreground window is recorded before this form takes focus, so watch mode can hand
        /// focus back later. A visible, non-minimized overlay is collapsed. Otherwise overlay mode
        /// is turned on through the toggle and the window is shown on top.
        /// </summary>
        void ShowOrHideOverlay()
        {
            if (closing) return;
            IntPtr foreground = GetForegroundWindow();
            if (foreground != Handle && foreground != IntPtr.Zero) previousForeground = foreground;
            if (settingsOpen) SetSettingsOpen(false);
            if (overlayEnabled && Visible && WindowState != FormWindowState.Minimized)
            {
                CollapseOverlay();
                return;
            }
            if (!overlayEnabled) overlayToggle.Checked = true;
            ShowWindow();
            TopMost = true;
        }

        /// <summary>
        /// Mouse capture is released, then message 0xA1 is sent with the caller's value as wParam;
        /// the caller's value selects what the window does with the press.
        /// </summary>
        void StartWindowDrag(int message)
        {
            ReleaseCapture();
            SendMessage(Handle, 0xA1, new IntPtr(message), IntPtr.Zero);
        }

        /// <summary>
        /// Sets six DWM attributes, each as a 4-byte int. Only the border, policy and corner values
        /// differ between overlay and normal mode. The HRESULT results are not checked, and a
        /// missing dwmapi or entry point is swallowed, so these calls never stop the window from
        /// working.
        /// </summary>
        void ApplyDwmAttributes()
        {
            if (!IsHandleCreated) return;
            try
            {
                int dark = 1, caption = 1185046, text = 13100031;
                int border = overlayEnabled ? -2 : -1;
                int policy = overlayEnabled ? 1 : 0, corner = overlayEnabled ? 1 : 0;
                DwmSetWindowAttribute(Handle, 20, ref dark, 4);
                DwmSetWindowAttribute(Handle, 35, ref caption, 4);
                DwmSetWindowAttribute(Handle, 36, ref text, 4);
                DwmSetWindowAttribute(Handle, 34, ref border, 4);
                DwmSetWindowAttribute(Handle, 2, ref policy, 4);
                DwmSetWindowAttribute(Handle, 33, ref corner, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Makes the overlay page the selected one and clears lastSource. Pages matched by
        /// IsYouTubeOrTwitchPage get half the normal minimum size, e.g. 800x600 becomes 400x300.
        /// The translated page name, a narrower brand label and the small logo go in the header.
        /// Opacity is 1 while settings are open and the saved value otherwise. The craft page (7)
        /// is loaded only when it is shown.
        /// </summary>
        void RefreshOverlayPage()
        {
            selected = overlayPage;
            lastSource = "";
            EnsureBrowserCreated();
            MinimumSize = IsYouTubeOrTwitchPage(overlayPage) ? new Size(normalMinimum.Width / 2, normalMinimum.Height / 2) : normalMinimum;
            brand.Text = Localizer.Translate(Names[overlayPage]);
            brand.Width = IsYouTubeOrTwitchPage(overlayPage) ? 240 : 280;
            brand.Image = smallLogo; brand.ImageAlign = ContentAlignment.MiddleLeft; brand.Padding = new Padding(36, 0, 0, 0);
            Opacity = settingsOpen ? 1 : overlayOpacity / 100.0;
            // Changing Opacity can change the window style, so the watch-mode style and alpha are
            // set again.
            if (watchMode) ApplyWindowStyle();
            foreach (WebViewPane page in pages) page.UpdateVisibility(settingsOpen == false && page == Current);
            if (!settingsOpen)
            {
                if (selected == 7) craftTracker.EnsureLoaded();
                Current.Host.BringToFront();
            }
            QueueBrowserLayout();
            UpdateOverlayNavigation();
        }

        /// <summary>
        /// A running shell animation is finished first, so bounds and z-order are not changed
        /// mid-animation. Entering overlay saves the normal page, minimum size, state and bounds.
        /// Leaving restores them, setting Bounds before WindowState so a maximized window regains
        /// its saved rectangle.
        /// </summary>
        void SetOverlayEnabled(bool value)
        {
            FinishShellAnimation();
            if (value == overlayEnabled) return;
            if (!value && watchMode) SetWatchMode(false);
            SuspendLayout();
            try
            {
                if (value)
                {
                    if (settingsOpen) SetSettingsOpen(false);
                    normalPage = selected;
                    overlayPage = selected;
                    if (overlayPageChoice != null) overlayPageChoice.SelectedIndex = overlayPage;
                    normalMinimum = MinimumSize;
                    normalState = WindowState;
                    // RestoreBounds holds the un-maximized rectangle when the window is maximized
                    // or minimized; Bounds would give the current one.
                    normalBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    Rectangle work = Screen.FromControl(this).WorkingArea;
                    // Forced to Normal before Bounds is set below, because bounds set on a
                    // maximized window would not take effect as a normal size.
                    WindowState = FormWindowState.Normal;
                    overlayEnabled = true;
                    FormBorderStyle = FormBorderStyle.None;
                    // Example with icon size 48 on the right edge, a 1920x1040 work area at the
                    // origin and a 800x600 minimum: sideMargin 66, width min(max(800,1854), 1060)
                    // = 1060, height min(max(600,1028), 680) = 680, left max(0, 1920-1060-66) =
                    // 794, top 0+min(12, 360) = 12.
                    int sideMargin = 10 + overlayIconSize + 8;
                    int right = overlayIconEdge == DockSide.Right ? sideMargin : 12, left = overlayIconEdge == DockSide.Left ? sideMargin : 0;
                    int topMargin = overlayIconEdge == DockSide.Top ? sideMargin : 12;
                    int width = Math.Min(Math.Max(MinimumSize.Width, work.Width - right - left),
                        Math.Max(MinimumSize.Width, 1060));
                    int height = Math.Min(Math.Max(MinimumSize.Height, work.Height - topMargin), Math.Max(MinimumSize.Height, 680));
                    Bounds = new Rectangle(Math.Max(work.Left, work.Right - width - right),
                        work.Top + Math.Min(topMargin, Math.Max(0, work.Height - height)),
                        width, height);
                    TopMost = true;
                    resizeGrip.Visible = true;
                    settingsButton.Visible = false;
                    header.Height = 44;
                    overlayBox.Padding = new Padding(4, 4, 12, 4);
                    overlayToggle.Dock = DockStyle.Fill;
                    tabBar.Visible = false;
                    browserTools.Visible = false;
                    RefreshOverlayPage();
                }
                else
                {
                    MinimumSize = normalMinimum;
                    TopMost = false;
                    overlayEnabled = false;
                    resizeGrip.Visible = false;
                    header.Height = 86;
                    settingsButton.Visible = true;
                    overlayBox.Padding = new Padding(4, 14, 12, 0);
                    overlayToggle.Dock = DockStyle.Bottom;
                    overlayToggle.Height = 40;
                    Opacity = 1;
                    tabBar.Visible = true;
                    browserTools.Visible = true;
                    brand.Text = "";
                    brand.Width = 140;
                    brand.Image = brandLogo; brand.ImageAlign = ContentAlignment.MiddleCenter; brand.Padding = Padding.Empty;
                    selected = overlayPage;
                    lastSource = "";
                    FormBorderStyle = FormBorderStyle.Sizable;
                    Bounds = normalBounds;
                    WindowState = normalState;
                }
            }
            finally { ResumeLayout(true); }
            // DWM attributes and the layout refresh run after ResumeLayout, once the new border
            // style and bounds are in place.
            ApplyDwmAttributes();
            RefreshLayout();
            header.Invalidate();
            UpdateOverlayNavigation();
            header.Visible = !videoFullscreen;
            footer.Visible = !videoFullscreen;
            browserTools.Visible = !overlayEnabled && !videoFullscreen && !Current.IsLocal;
            QueueBrowserLayout();
            // After the switch, each pane's viewport is reset and its controller is pointed at the
            // pane's current ViewHost handle. Managed controllers use ParentWindow. Raw COM
            // controllers use the entry GetComDelegate resolves at index 22, and a failed HRESULT
            // throws.
            foreach (WebViewPane page in pages)
            {
                page.ResetViewport();
                if (page.ManagedController != null)
                {
                    page.ManagedController.ParentWindow = page.ViewHost.Handle;
                    page.UpdateBounds();
                }
                if (page.Controller != IntPtr.Zero)
                {
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetHandle>(page.Controller, 22).Invoke(page.Controller, page.ViewHost.Handle));
                    page.UpdateBounds();
                    page.UpdateVisibility(settingsOpen == false && page == Current);
                }
            }
            if (!settingsOpen && !shellAnimating) Current.Host.BringToFront();
            UpdateHeading();
        }

        Button CreateButton(string text, int width)
        {
            // Applies Localizer.Translate to the text it is given.
            return new HoverButton { Text = Localizer.Translate(text), Width = width, Height = 32,
                Font = Theme.CreateUiFont(10f), FlatStyle = FlatStyle.Flat, BackColor = Theme.Surface,
                ForeColor = Theme.Gold, Cursor = Cursors.Hand, Margin = new Padding(2, 0, 2, 0),
                FlatAppearance = { BorderSize = 0 } };
        }

        /// <summary>
        /// The transition is decided from the requested index. In overlay mode the index is then
        /// replaced by overlayPage, so tab clicks never change the overlay page. shellNavigating
        /// stays true while visibility, tab colours and layout are updated, and is cleared before
        /// the slide animation starts.
        /// </summary>
        void NavigateToPage(int index)
        {
            bool animate = TryBeginShellTransition(index, false);
            shellNavigating = true;
            SetVideoFullscreen(false);
            if (overlayEnabled) index = overlayPage;
            if (settingsOpen) SetSettingsOpen(false);
            selected = index; lastSource = "";
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].UpdateVisibility(i == index);
                tabs[i].BackColor = i == index ? Color.FromArgb(77, 62, 40) : Theme.Surface;
                tabs[i].ForeColor = i == index ? gold : Theme.Muted;
            }
            // The craft page (7) is loaded only when it is navigated to.
            if (index == 7) craftTracker.EnsureLoaded();
            if (!shellAnimating)
                pages[index].Host.BringToFront();
            EnsureBrowserCreated(); UpdateUi(); UpdateHeading(); QueueBrowserLayout(); UpdateOverlayNavigation();
            shellNavigating = false;
            StartSlideAnimation(animate);
        }

        /// <summary>
        /// Navigation errors from the current page are shown in the status bar instead of being
        /// thrown.
        /// </summary>
        void ForwardToPage(int command)
        {
            try { Current.SendNavigationCommand(command); }
            catch (Exception error) { status.Text = error.Message; }
        }

        /// <summary>
        /// Registers a ResourceBlocker callback on the page's web view through entry 55, then adds
        /// the "*" filter with 0 through entry 57. The handler is stored in page.Resource, which
        /// keeps the managed delegate referenced as long as the page. The returned token is not
        /// kept. FilterReady is set only after both calls succeed, since ThrowIfFailed throws
        /// first.
        /// </summary>
        void ConfigureResourceFilter(WebViewPane page)
        {
            long token;
            page.Resource = new ResourceRequested { Callback = new ResourceBlocker { shell = this, page = page }.BlockResources };
            WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.AddResourceRequested>(page.Web, 55).Invoke(page.Web, page.Resource, out token));
            WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetStringWithFlag>(page.Web, 57).Invoke(page.Web, "*", 0));
            page.FilterReady = true;
        }

        /// <summary>
        /// Marks browser start as requested, then creates the browser.
        /// </summary>
        void OnSaveClicked()
        {
            browserStarted = true;
            EnsureBrowserCreated();
        }

        /// <summary>
        /// The code is shown as 8 hex digits, e.g. 255 gives "000000FF". The message goes only to
        /// non-local panes, since local pages do not use WebView2. In self-test mode the message is
        /// written to selftest.txt in the current directory and the form closes.
        /// </summary>
        void ShowBrowserError(int code)
        {
            string message = Localizer.Translate("Не удалось запустить WebView2 (0x") + code.ToString("X8")
                + Localizer.Translate(").\nУстановите Microsoft Edge WebView2 Runtime и запустите приложение снова.");
            foreach (WebViewPane page in pages)
            {
                if (!page.IsLocal)
                {
                    page.Message.Visible = true;
                    page.Message.Text = message;
                }
            }
            status.Text = Localizer.Translate("Ошибка запуска браузера");
            if (selfTest)
            {
                File.WriteAllText("selftest.txt", message);
                Close();
            }
        }
    }
}
