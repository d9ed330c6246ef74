// Stand-in for the data link dialog (MSDASC) and ADO's connection (ADODB), COM components of
// Windows: a small dialog that edits the connection string in a text box.
using System.Drawing;
using System.Windows.Forms;

namespace ADODB
{
	public class ConnectionClass
	{
		public string ConnectionString;
	}
}

namespace MSDASC
{
	public class DataLinksClass
	{
		public bool PromptEdit(ref object connection)
		{
			ADODB.ConnectionClass conn = (ADODB.ConnectionClass)connection;
			using (Form form = new Form())
			{
				TextBox text = new TextBox { Text = conn.ConnectionString, Bounds = new Rectangle(10, 10, 380, 20) };
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(230, 40, 75, 25) };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(315, 40, 75, 25) };
				form.Text = "Data Link Properties";
				form.ClientSize = new Size(400, 75);
				form.Controls.AddRange(new Control[] { text, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				if (form.ShowDialog() != DialogResult.OK)
					return false;
				conn.ConnectionString = text.Text;
				return true;
			}
		}
	}
}
