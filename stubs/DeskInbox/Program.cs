// Stand-in for the DeskInbox app, another program that is not in this repository: it only opens
// an empty window titled DeskInbox, so that the installer has a DeskInbox.exe to extract and launch.
using System;
using System.Windows.Forms;

namespace DeskInbox;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Form { Text = "DeskInbox" });
    }
}
