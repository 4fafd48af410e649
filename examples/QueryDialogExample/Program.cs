/*
 * Builds one dialog with a field of each kind, each stored under a string key, and shows it
 * modally. On OK it reads every value back by its key and prints it; on any other result it prints
 * a single line. All Add calls come before ShowDialog, and the Get calls come after it.
 */
using System;
using System.Windows.Forms;

namespace QUATELIN.GenUtils.Examples
{
    /// <summary>
    /// Shows one QueryDialog with every kind of field and prints what was entered.
    /// </summary>
    public class QueryDialogExample
    {
        /// <summary>
        /// Windows Forms dialogs run on a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            QueryDialog zDialog = new QueryDialog( "Copy files", 500 );

            zDialog.AddLabel( "Fill in the fields and press OK.", 20 );
            zDialog.AddTextBox( "Name:", "backup", "name" );
            zDialog.AddMultiLineTextBox( "Notes:", "", 60, "notes" );
            zDialog.AddComboBox( "Mode:", new string[] { "copy", "move" }, 0, "mode" );
            zDialog.AddPullDownBox( "Priority:", new string[] { "low", "normal", "high" }, 1, "priority" );
            zDialog.AddNumericBox( "Retries:", 3, 0, 10, "retries" );
            zDialog.AddCheckBox( "Use paths:", false, "usepaths" );
            zDialog.AddVerticalSpace( 8 );
            zDialog.AddFolderBrowseBox( "Folder:", "", "folder" );
            zDialog.AddFileBrowseBox( "Log file:", "", "Text files (*.txt)|*.txt|All files (*.*)|*.*", "logfile" );
            // The folder and log file rows follow the usepaths check box, which starts unchecked,
            // so both begin disabled.
            zDialog.AddEnableControls( "usepaths", new string[] { "folder", "logfile" } );

            if( DialogResult.OK == zDialog.ShowDialog() )
            {
                Console.WriteLine( "Name: " + zDialog.GetString("name") );
                Console.WriteLine( "Notes: " + zDialog.GetString("notes") );
                // A combo box answers both GetString, its text, and GetIndex, its position;
                // unchanged, that is "copy" and 0.
                Console.WriteLine( "Mode: " + zDialog.GetString("mode") + " (" + zDialog.GetIndex("mode") + ")" );
                Console.WriteLine( "Priority: " + zDialog.GetIndex("priority") );
                Console.WriteLine( "Retries: " + zDialog.GetDecimal("retries") );
                Console.WriteLine( "Use paths: " + zDialog.GetBool("usepaths") );
                Console.WriteLine( "Folder: " + zDialog.GetString("folder") );
                Console.WriteLine( "Log file: " + zDialog.GetString("logfile") );
            }
            else
            {
                Console.WriteLine( "Cancelled." );
            }
        }
    }
}
