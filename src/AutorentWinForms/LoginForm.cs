/*
 * Shows a modal login dialog that checks the typed login and password through
 * Database.Authenticate. On success it keeps the UserSession in Session and passes it to
 * SetSession, so later database work is attributed to that login, then closes with
 * DialogResult.OK. On failure it shows an error message and stays open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AutorentWinForms;

public sealed class LoginForm : Form
{
    private readonly Database _db;
    /// <summary>
    /// Holds the result of the last attempt, so it stays null after a failed try or when the dialog
    /// is closed without logging in.
    /// </summary>
    public UserSession? Session { get; private set; }

    private readonly TextBox _loginBox = new() { Text = "demo_admin", Width = 220 };
    private readonly TextBox _passwordBox = new() { UseSystemPasswordChar = true, Width = 220 };
    private readonly Label _message = new() { AutoSize = true, ForeColor = Color.Firebrick };

    public LoginForm(Database db)
    {
        _db = db;
        Text = "Автопрокат - вход";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 230);
        Font = new Font("Segoe UI", 10);

        var title = new Label
        {
            Text = "Информационная система «Автопрокат»",
            Font = new Font(Font, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(32, 26)
        };
        var subtitle = new Label
        {
            Text = "Вход выполняется по учетной записи PostgreSQL.",
            ForeColor = Color.DimGray,
            AutoSize = false,
            Size = new Size(350, 24),
            Location = new Point(32, 58)
        };
        var loginLabel = new Label { Text = "Логин", AutoSize = true, Location = new Point(32, 104) };
        _loginBox.Location = new Point(150, 100);
        var passLabel = new Label { Text = "Пароль", AutoSize = true, Location = new Point(32, 144) };
        _passwordBox.Location = new Point(150, 140);
        var loginButton = new Button { Text = "Войти", Width = 105, Height = 34, Location = new Point(265, 178) };
        loginButton.Click += (_, _) => TryLogin();
        // Pressing Enter in either text box runs the same TryLogin as clicking the button.
        AcceptButton = loginButton;
        _message.Location = new Point(32, 186);

        Controls.AddRange(new Control[] { title, subtitle, loginLabel, _loginBox, passLabel, _passwordBox, _message, loginButton });
    }

    private void TryLogin()
    {
        Session = _db.Authenticate(_loginBox.Text, _passwordBox.Text);
        if (Session == null)
        {
            _message.Text = "Неверный логин или пароль.";
            return;
        }
        // Runs before closing so that the caller's later queries already carry this login.
        _db.SetSession(Session);
        DialogResult = DialogResult.OK;
        Close();
    }
}
