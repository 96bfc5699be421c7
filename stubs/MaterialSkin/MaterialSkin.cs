// Stand-in for the MaterialSkin library (not served by NuGet): only the members JournalWork calls.
// MaterialForm is a plain Form; the message box hands on to the standard MessageBox.
using System.Windows.Forms;

namespace MaterialSkin.Controls
{
    public class MaterialForm : Form
    {
    }

    public class FlexibleMaterialForm
    {
        public enum ButtonsPosition { Left, Right, Center, Fill }
    }

    public static class MaterialMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons,
            bool useRichTextBox, FlexibleMaterialForm.ButtonsPosition buttonsPosition)
        {
            return MessageBox.Show(text, caption, buttons);
        }
    }
}
