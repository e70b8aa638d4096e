/*
 * Runs a new InstAstmEmul window as the application's main form.
 */
using System;
using System.Windows.Forms;

namespace EmulInstAstm
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new InstAstmEmul());
		}
	}
}
