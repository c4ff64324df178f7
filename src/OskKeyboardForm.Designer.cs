using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using KeyControls;

namespace OskKeyboard
{
    partial class OskKeyboardForm
    {
        private const int RowHeight = 40;
        private const int Gap = 4;

        // Five rows of the US layout: label, virtual-key code and width in pixels (gap included).
        private static readonly object[][] KeyRows =
        {
            new object[] { "`", 192, 40, "1", 49, 40, "2", 50, 40, "3", 51, 40, "4", 52, 40, "5", 53, 40, "6", 54, 40,
                "7", 55, 40, "8", 56, 40, "9", 57, 40, "0", 48, 40, "-", 189, 40, "=", 187, 40, "Back", 8, 80 },
            new object[] { "Tab", 9, 60, "q", 81, 40, "w", 87, 40, "e", 69, 40, "r", 82, 40, "t", 84, 40, "y", 89, 40,
                "u", 85, 40, "i", 73, 40, "o", 79, 40, "p", 80, 40, "[", 219, 40, "]", 221, 40, "\\", 220, 60 },
            new object[] { "Caps", 20, 70, "a", 65, 40, "s", 83, 40, "d", 68, 40, "f", 70, 40, "g", 71, 40, "h", 72, 40,
                "j", 74, 40, "k", 75, 40, "l", 76, 40, ";", 186, 40, "'", 222, 40, "Enter", 13, 90 },
            new object[] { "Shift", 16, 120, "z", 90, 40, "x", 88, 40, "c", 67, 40, "v", 86, 40, "b", 66, 40, "n", 78, 40,
                "m", 77, 40, ",", 188, 40, ".", 190, 40, "/", 191, 40, "\u2191", 38, 40, "Del", 46, 40 },
            new object[] { "Ctrl", 17, 60, "Win", 91, 60, "Alt", 18, 60, "", 32, 300, "\u2190", 37, 40, "\u2193", 40, 40,
                "\u2192", 39, 40 },
        };

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(OskKeyboardForm));
            Font font = new Font("Segoe UI", 9F);
            int top = GetCaptionHeight();
            int tabIndex = 0;
            CallSuspendLayout(this);
            for (int row = 0; row < KeyRows.Length; row++)
            {
                int x = Gap;
                for (int i = 0; i < KeyRows[row].Length; i += 3)
                {
                    int code = (int)KeyRows[row][i + 1];
                    int width = (int)KeyRows[row][i + 2];
                    KeyButton key = new KeyButton();
                    SetBackColor(key, GetControlColor());
                    SetNormalColor(key, ColorFromRgb(64, 64, 64));
                    SetHoverColor(key, ColorFromRgb(88, 88, 88));
                    SetPressedColor(key, ColorFromRgb(0, 120, 215));
                    SetBorderColor(key, ColorFromRgb(24, 24, 24));
                    SetShadowColor(key, ColorFromRgb(120, 120, 120));
                    SetGradientStartColor(key, ColorFromRgb(96, 96, 96));
                    SetGradientEndColor(key, ColorFromRgb(72, 72, 72));
                    SetHighlightColor(key, ColorFromRgb(140, 140, 140));
                    SetForeColor(key, GetWhite());
                    SetFont(key, font);
                    SetIsRounded(key, true);
                    SetIsToggle(key, code >= VK_SHIFT && code <= VK_MENU);
                    SetControlLocation(key, new Point(x, top + row * RowHeight));
                    SetControlName(key, Concat("key", code));
                    SetSize(key, new Size(width - Gap, RowHeight - Gap));
                    SetTabIndex(key, tabIndex++);
                    SetTabStop(key, false);
                    SetText(key, KeyRows[row][i]);
                    SetUseCompatibleTextRendering(key, true);
                    SetUseMnemonic(key, false);
                    SetUseVisualStyleBackColor(key, false);
                    SetBackgroundImage(key, GetResourceObject(resources, Concat(GetName(key), ".BackgroundImage")));
                    SetBackgroundImageLayout(key, ImageLayout.Center);
                    AddControl(GetControls(this), key);
                    x += width;
                }
            }
            SetAutoScaleMode(this, AutoScaleMode.None);
            SetClientSize(this, new Size(600 + Gap, top + KeyRows.Length * RowHeight));
            SetDoubleBuffered(this, true);
            SetFormBorderStyle(this, FormBorderStyle.None);
            SetIcon(this, GetResourceObject(resources, "$this.Icon"));
            SetMaximizeBox(this, false);
            SetMinimizeBox(this, false);
            SetFormName(this, "OskKeyboardForm");
            SetStartPosition(this, FormStartPosition.Manual);
            SetText(this, "On-Screen Keyboard");
            AddLoadHandler(this, new EventHandler(OskKeyboardForm_Load));
            AddShownHandler(this, new EventHandler(OskKeyboardForm_Shown));
            CallResumeLayout(this, false);
        }
    }
}
