/*
 * Configures Windows Forms, opens and initializes the database, then runs the login form with it.
 */
using System;
using System.Windows.Forms;

namespace AutorentWinForms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Database db;
        try
        {
            db = new Database(AppSettings.LoadConnectionString());
            db.Initialize();
        }
        catch (Exception ex)
        {
            // A failed settings load or initialization ends the program after showing its message.
            MessageBox.Show(ex.Message, "Автопрокат", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        using (db)
            Application.Run(new LoginForm(db));
    }
}
