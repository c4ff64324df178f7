using System.Windows.Forms;

namespace OskKeyboard
{
    /// <summary>A window that never takes the focus, so typed keys go to the window that has it.</summary>
    public class FormBase : Form
    {
        private const int WS_EX_NOACTIVATE = 0x08000000;

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.ExStyle |= WS_EX_NOACTIVATE;
                return createParams;
            }
        }
    }
}
