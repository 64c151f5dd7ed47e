/*
 * Drives LoginForm as a user would by filling its two text boxes and clicking its accept button,
 * then checks the dialog result, the session and the login recorded in app_context.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutorentWinForms.Tests;

public class LoginFormTests
{
    private static LoginForm SignIn(Database db, string login, string password)
    {
        var form = new LoginForm(db);
        form.Show();
        // Relies on the login box coming before the password box in the form's controls.
        var boxes = form.Controls.OfType<TextBox>().ToArray();
        boxes[0].Text = login;
        boxes[1].Text = password;
        ((Button)form.AcceptButton).PerformClick();
        return form;
    }

    [Fact]
    public void SigningInClosesTheFormAndStampsTheLogin()
    {
        var db = TestDatabase.Fresh();

        // The spaces around the login are expected to be trimmed, since the session login is
        // 'manager'.
        var form = SignIn(db, " manager ", "Manager123!");

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.False(form.Visible);
        Assert.Equal("manager", form.Session?.Login);
        Assert.Equal("manager", TestDatabase.CurrentUser(db));
    }

    [Fact]
    public void AWrongPasswordKeepsTheFormOpen()
    {
        var db = TestDatabase.Fresh();

        using var form = SignIn(db, "manager", "wrong");

        Assert.True(form.Visible);
        Assert.Null(form.Session);
        Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "Неверный логин или пароль.");
        Assert.Equal("system", TestDatabase.CurrentUser(db));
    }
}
