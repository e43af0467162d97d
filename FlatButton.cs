using System.Drawing;
using System.Windows.Forms;

namespace Pelnenex
{
    /// <summary>A flat button in Theme colours; Primary takes the accent.</summary>
    internal sealed class FlatButton : Button
    {
        private bool primary;

        public FlatButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            Recolor();
        }

        public bool Primary
        {
            get { return primary; }
            set { primary = value; Recolor(); }
        }

        private void Recolor()
        {
            BackColor = primary ? Theme.Green : Color.FromArgb(48, 54, 61);
            ForeColor = primary ? Theme.Bg : Theme.Text;
        }
    }
}
