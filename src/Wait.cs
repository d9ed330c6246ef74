/*
 * A fixed-size status dialog, centred on screen, whose one filling label shows a message; Message
 * may be called from any thread and hops to the form's thread through Invoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ritool
{
	public class Wait : Form
	{
		Label label = new Label();

		public Wait()
		{
			Text = "ritool";
			ClientSize = new Size(320, 60);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			label.Dock = DockStyle.Fill;
			label.TextAlign = ContentAlignment.MiddleCenter;
			Controls.Add(label);
		}

		public void Message(string text)
		{
			if (InvokeRequired)
				Invoke(new Action<string>(Message), text);
			else
				label.Text = text;
		}
	}
}
