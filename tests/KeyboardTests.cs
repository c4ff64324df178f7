using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using KeyControls;
using OskHook;
using OskKeyboard;
using Xunit;

// The low-level hook chain is shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class KeyboardTests
{
    // The user32 stand-in's physical keyboard.
    [DllImport("user32.dll")]
    private static extern void PressPhysicalKey(int vk, int up);

    // Opens the keyboard as the program does and watches the keys that pass the hook chain after it.
    private static void WithKeyboard(Action<OskKeyboardForm, List<string>> test)
    {
        OskKeyboardForm form = new OskKeyboardForm();
        form.Show();
        Application.DoEvents();
        UserActivityHook hook = new UserActivityHook();
        List<string> seen = new List<string>();
        hook.KeyDown += (s, e) => seen.Add("down " + e.KeyValue);
        hook.KeyUp += (s, e) => seen.Add("up " + e.KeyValue);
        try
        {
            test(form, seen);
        }
        finally
        {
            hook.Stop();
            form.Close();
        }
    }

    private static KeyButton Key(Form form, int code)
    {
        return (KeyButton)form.Controls["key" + code];
    }

    [Fact]
    public void StartOpensKeysOnTopAtTheBottomCentre()
    {
        WithKeyboard((form, seen) =>
        {
            List<KeyButton> keys = form.Controls.OfType<KeyButton>().ToList();
            Assert.True(keys.Count > 50);
            Assert.All(keys, key => Assert.Equal(short.Parse(key.Name.Substring(3)), key.KeyCode));
            Assert.Equal(1, keys.Count(key => key.KeyCode == 16));
            Assert.Equal(5, keys.Select(key => key.Top).Distinct().Count());
            Assert.True(keys.Min(key => key.Top) >= SystemInformation.CaptionHeight);
            Assert.True(form.TopMost);
            Rectangle area = Screen.GetWorkingArea(form);
            Assert.Equal(new Point(area.Left + (area.Width - form.Width) / 2, area.Bottom - form.Height), form.Location);
        });
    }

    [Fact]
    public void ClickingAKeySendsItDownThenUp()
    {
        WithKeyboard((form, seen) =>
        {
            Key(form, 65).PerformClick();
            Assert.Equal(new[] { "down 65", "up 65" }, seen);
        });
    }

    [Fact]
    public void ShiftLatchesAndChangesTheLettersCase()
    {
        WithKeyboard((form, seen) =>
        {
            Key(form, 16).PerformClick();
            Assert.True(Key(form, 16).IsPressed);
            Assert.Equal("A", Key(form, 65).Text);
            Key(form, 16).PerformClick();
            Assert.False(Key(form, 16).IsPressed);
            Assert.Equal("a", Key(form, 65).Text);
            Assert.Equal(new[] { "down 16", "up 16" }, seen);
        });
    }

    [Fact]
    public void OnlyAToggleKeyLatchesWhenClicked()
    {
        using (Form form = new Form())
        {
            KeyButton toggle = new KeyButton { IsToggle = true };
            KeyButton plain = new KeyButton();
            bool pressedAtClick = false;
            toggle.Click += (s, e) => pressedAtClick = toggle.IsPressed;
            form.Controls.Add(toggle);
            form.Controls.Add(plain);
            form.Show();
            toggle.PerformClick();
            plain.PerformClick();
            Assert.True(pressedAtClick);
            Assert.False(plain.IsPressed);
        }
    }

    [Fact]
    public void KeyFaceShowsNormalAndPressedColour()
    {
        WithKeyboard((form, seen) =>
        {
            KeyButton key = Key(form, 65);
            Func<int> face = () =>
            {
                using (Bitmap bitmap = new Bitmap(key.Width, key.Height))
                {
                    key.DrawToBitmap(bitmap, new Rectangle(Point.Empty, key.Size));
                    return bitmap.GetPixel(5, key.Height * 3 / 4).ToArgb();
                }
            };
            Assert.Equal(key.NormalColor.ToArgb(), face());
            key.IsPressed = true;
            Assert.Equal(key.PressedColor.ToArgb(), face());
        });
    }

    [Fact]
    public void APhysicalKeyShowsItsButtonPressedWhileDown()
    {
        WithKeyboard((form, seen) =>
        {
            PressPhysicalKey(65, 0);
            Assert.True(Key(form, 65).IsPressed);
            PressPhysicalKey(65, 1);
            Assert.False(Key(form, 65).IsPressed);
        });
    }

    [Fact]
    public void ClosingStopsTheHook()
    {
        WithKeyboard((form, seen) =>
        {
            KeyButton key = Key(form, 65);
            form.Close();
            PressPhysicalKey(65, 0);
            bool pressed = key.IsPressed;
            PressPhysicalKey(65, 1);
            Assert.False(pressed);
        });
    }

    [Fact]
    public void DraggingWithTheLeftButtonMovesTheWindow()
    {
        WithKeyboard((form, seen) =>
        {
            MethodInfo down = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo move = typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
            Point start = form.Location;
            foreach (MouseButtons button in new[] { MouseButtons.Right, MouseButtons.Left })
            {
                down.Invoke(form, new object[] { new MouseEventArgs(button, 1, 10, 5, 0) });
                move.Invoke(form, new object[] { new MouseEventArgs(button, 0, 40, 25, 0) });
                Assert.Equal(button == MouseButtons.Left ? new Point(start.X + 30, start.Y + 20) : start, form.Location);
            }
        });
    }
}
