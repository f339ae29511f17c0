using System;
using System.Windows.Forms;
using CommandLine;

static class Program
{
    /// <summary>
    /// Parses the arguments into Options and runs the main window; on bad arguments the parser
    /// prints its help and errors and the window is not opened.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Parser.Default.ParseArguments<Options>(args).WithParsed(options =>
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GD_VideoPlayer.MainForm(options));
        });
    }
}
