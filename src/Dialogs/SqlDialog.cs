/*
 * Builds a resizable modal dialog that shows SQL in a multiline, non-wrapping TextBox with OK and
 * Cancel buttons. The caller checks the result of ShowDialog and, after OK, reads SqlText. Line
 * ends become CRLF for display and go back to LF when read.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WebConnectDbSetup.Dialogs
{
    /// <summary>
    /// Shows the queued SQL for review and editing. OK keeps the edited text in SqlText.
    /// </summary>
    public class SqlDialog : Form
    {
        private TextBox SqlBox;

        public SqlDialog(string Sql)
        {
            Text = Program.Text("SqlDialog", "Caption", "SQL to run");
            ClientSize = new Size(640, 480);

            SqlBox = new TextBox();
            SqlBox.Multiline = true;
            // With AcceptsReturn set, Enter adds a line in the box instead of pressing OK, the
            // AcceptButton.
            SqlBox.AcceptsReturn = true;
            SqlBox.ScrollBars = ScrollBars.Both;
            SqlBox.WordWrap = false;
            // Windows edit controls break lines at CRLF, so each LF in the incoming SQL is widened
            // here, and SqlText narrows it again.
            SqlBox.Text = Sql.Replace("\n", "\r\n");
            // The box fills the 640x480 client area less an 8-pixel margin (8 + 624 + 8 = 640) and
            // ends at 436, above the buttons at 444; the anchors keep this layout on resize.
            SqlBox.SetBounds(8, 8, 624, 428);
            SqlBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Button Ok = new Button();
            Ok.Text = Program.Text("SqlDialog", "OK", "OK");
            // A click on a button with a DialogResult closes the modal dialog with that result;
            // Escape presses Cancel through CancelButton.
            Ok.DialogResult = DialogResult.OK;
            Ok.SetBounds(472, 444, 75, 26);
            Ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Button Cancel = new Button();
            Cancel.Text = Program.Text("SqlDialog", "Cancel", "Cancel");
            Cancel.DialogResult = DialogResult.Cancel;
            Cancel.SetBounds(557, 444, 75, 26);
            Cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Controls.AddRange(new Control[] { SqlBox, Ok, Cancel });
            AcceptButton = Ok;
            CancelButton = Cancel;
        }

        public string SqlText
        {
            get { return SqlBox.Text.Replace("\r\n", "\n"); }
        }
    }
}
