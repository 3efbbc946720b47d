/*
 * Turns a button into a shortcut editor that captures a key press as either a set of modifiers or
 * a single key. Key input arrives through ProcessCmdKey or OnKeyDown and is funnelled into
 * HandleKeyPress. That method converts it to Win32 modifier flags or a key code and stores it in
 * Value, whose setter updates the caption. Tab passes through so focus can still leave the
 * control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Hotkeys {
  class HotkeyBox : Automation.HoverButton {
    /// <summary>
    /// The bit values match the Win32 RegisterHotKey modifier flags.
    /// </summary>
    const uint MOD_ALT = 1;
    const uint MOD_CONTROL = 2;
    const uint MOD_SHIFT = 4;

    public bool ModifiersOnly;
    uint value;
    public uint Value {
      get { return value; }
      // Stores the value, rebuilds the caption as modifier names or the Keys enum name, and
      // repaints.
      set {
        this.value = value;
        Text = ModifiersOnly ? FormatModifiers(value) : ((Keys)value).ToString();
        Invalidate();
      }
    }

    public HotkeyBox(bool modifiersOnly, uint initialValue) {
      ModifiersOnly = modifiersOnly;
      Width = 190;
      Height = 36;
      BackColor = Automation.Theme.Surface;
      ForeColor = Automation.Theme.Gold;
      Font = new Font("Segoe UI", 10);
      FlatStyle = FlatStyle.Flat;
      FlatAppearance.BorderSize = 0;
      Cursor = Cursors.Hand;
      Value = initialValue;
    }

    /// <summary>
    /// Joins the set flags in Ctrl, Alt, Shift order: 6 gives "Ctrl + Shift", 5 gives "Alt + Shift"
    /// and 0 gives "".
    /// </summary>
    static string FormatModifiers(uint modifiers) {
      return ((modifiers & MOD_CONTROL) != 0 ? "Ctrl" : "") +
        ((modifiers & MOD_ALT) != 0 ? ((modifiers & MOD_CONTROL) != 0 ? " + Alt" : "Alt") : "") +
        ((modifiers & MOD_SHIFT) != 0 ? ((modifiers & (MOD_CONTROL | MOD_ALT)) != 0 ? " + Shift" : "Shift") : "");
    }

    /// <summary>
    /// Accepts Backspace, Enter, Space, navigation keys, Insert, Delete, digits, letters, numpad
    /// keys through Divide, F1 to F11 and the two OEM ranges; F12 and anything else return false.
    /// </summary>
    public static bool IsHotkeyKey(uint key) {
      return key == (uint)Keys.Back || key == (uint)Keys.Enter || key == (uint)Keys.Space ||
        (key >= (uint)Keys.PageUp && key <= (uint)Keys.Down) || key == (uint)Keys.Insert || key == (uint)Keys.Delete ||
        (key >= (uint)Keys.D0 && key <= (uint)Keys.D9) || (key >= (uint)Keys.A && key <= (uint)Keys.Z) ||
        (key >= (uint)Keys.NumPad0 && key <= (uint)Keys.Divide) || (key >= (uint)Keys.F1 && key <= (uint)Keys.F11) ||
        (key >= (uint)Keys.Oem1 && key <= (uint)Keys.Oem3) || (key >= (uint)Keys.Oem4 && key <= (uint)Keys.Oem7);
    }

    public void HandleKeyPress(Keys keys) {
      // Strips modifier bits to leave the bare key code.
      var keyCode = keys & Keys.KeyCode;
      if(keyCode == Keys.Escape) return;

      uint modifiers = ((keys & Keys.Control) != 0 ? MOD_CONTROL : 0u) | ((keys & Keys.Alt) != 0 ? MOD_ALT : 0u) | ((keys & Keys.Shift) != 0 ? MOD_SHIFT : 0u);
      // These checks make sure that pressing a modifier key on its own sets its flag.
      if(keyCode == Keys.ControlKey || keyCode == Keys.LControlKey || keyCode == Keys.RControlKey) modifiers |= MOD_CONTROL;
      if(keyCode == Keys.Menu || keyCode == Keys.LMenu || keyCode == Keys.RMenu) modifiers |= MOD_ALT;
      if(keyCode == Keys.ShiftKey || keyCode == Keys.LShiftKey || keyCode == Keys.RShiftKey) modifiers |= MOD_SHIFT;

      // Modifier mode keeps only the flags and ignores an empty set; key mode keeps only an
      // accepted key code. Ctrl+Shift+A stores 6 in modifier mode and A in key mode.
      if(ModifiersOnly) {
        if(modifiers != 0) Value = modifiers;
      } else if(IsHotkeyKey((uint)keyCode)) Value = (uint)keyCode;
    }

    /// <summary>
    /// Catches keys such as arrows and Enter before dialog navigation uses them. Returning true
    /// marks them handled, and only Tab keeps its normal behaviour.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if((keyData & Keys.KeyCode) == Keys.Tab)
        return base.ProcessCmdKey(ref msg, keyData);
      HandleKeyPress(keyData);
      return true;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      if(e.KeyCode == Keys.Tab) {
        base.OnKeyDown(e);
        return;
      }
      HandleKeyPress(e.KeyData);
      // SuppressKeyPress also stops the matching character message.
      e.Handled = true;
      e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Repaints so the focus ring from HoverButton appears or disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
  }
}
