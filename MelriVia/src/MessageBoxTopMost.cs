namespace MelriVia
{
    using System.Windows.Forms;

    /// <summary>
    /// A message box that stays above the other windows.
    /// </summary>
    public static class MessageBoxTopMost
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (var owner = new Form { TopMost = true, ShowInTaskbar = false })
            {
                return MessageBox.Show(owner, text, caption, buttons, icon);
            }
        }
    }
}
