using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Phone sign-in: number, SMS code, then a new or existing PIN. Finished steps are kept, so a
/// failed request after them offers "Продолжить" and resumes without a second SMS or PIN write.
/// </summary>
public sealed class LoginView : Border
{
    private readonly Shell shell;
    private readonly StackPanel body = Ui.Stack();
    private readonly TextBlock error = Ui.Label("", 13, Ui.Brush("#E5484D"));
    private string phone = "";
    /// <summary>
    /// Both sessions are kept after their step succeeds, so "Продолжить" reruns only the step after
    /// them without a second Verify or SignIn.
    /// </summary>
    private Session? verified, signedIn;
    private bool needsPin, pinWritten, closed;

    internal LoginView(Shell shell)
    {
        this.shell = shell;
        Background = Ui.Background;
        body.Width = 360;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        body.Margin = new(0, 56, 0, 24);
        Child = Ui.Scroll(body);
        // Once the view is unloaded, late results neither write errors nor switch the shell to the
        // main view.
        Unloaded += (_, _) => closed = true;
        PhoneStep();
    }

    private void Show(string title, string note, params UIElement[] items)
    {
        body.Children.Clear();
        var logo = Ui.Logo(72);
        logo.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(logo);
        body.Children.Add(Ui.Label(title, 26, Ui.Text, true));
        body.Children.Add(Ui.Label(note, 14, Ui.Muted));
        foreach (var item in items) body.Children.Add(item);
        // The error line is cleared and added last on every step, so a message from the previous
        // step never carries over.
        error.Text = "";
        body.Children.Add(error);
    }

    private void PhoneStep()
    {
        var field = Ui.Input("Телефон");
        field.Text = phone;
        Show("Снова на связи", "Введите номер телефона, и мы пришлём код в SMS.", field, Action("Далее", async () =>
        {
            var number = field.Text.Replace(" ", "").Replace("-", "");
            // Spaces and dashes are already stripped; "+79990000000" has 12 characters and passes,
            // and anything not "+" followed by ASCII digits fails.
            if (!number.StartsWith('+') || number.Length < 11 || !number[1..].All(char.IsAsciiDigit)) throw new ClientException("Введите номер в международном формате, например +79990000000.");
            await shell.Services.SignIn.SendCode(number);
            // The number is stored only after the code was sent, so a failed send keeps the
            // earlier number in the field.
            phone = number;
            CodeStep();
        }));
    }

    private void CodeStep()
    {
        var field = Ui.Input("Код из SMS");
        Show("Код из SMS", "Код отправлен на " + phone + ".", field, Action("Подтвердить", async () =>
        {
            var code = field.Text.Trim();
            if (code.Length is < 4 or > 8 || !code.All(char.IsAsciiDigit)) throw new ClientException("Введите код из SMS.");
            verified = await shell.Services.SignIn.Verify(phone, code);
            // verified is set before Resume, so a retry repeats only the PIN check, not the SMS
            // verification.
            await Resume(AfterCode, "Номер подтверждён");
        }), Ui.Button("Изменить номер", () => { verified = null; PhoneStep(); }, false));
    }

    private async Task AfterCode()
    {
        needsPin = await shell.Services.SignIn.NeedsPin(verified!);
        PinStep();
    }

    private void PinStep()
    {
        PasswordBox Pin() => new() { MaxLength = 6, FontSize = 18, Padding = new(10, 8, 10, 8), Margin = new(0, 8, 0, 0), Background = Ui.Card, Foreground = Ui.Text, CaretBrush = Ui.Text, BorderBrush = Ui.GlassEdge };
        var pin = Pin();
        var repeat = Pin();
        System.Windows.Automation.AutomationProperties.SetName(pin, "PIN");
        System.Windows.Automation.AutomationProperties.SetName(repeat, "Повторите PIN");
        var hint = Ui.Label("", 13, Ui.Muted);
        static bool Valid(string value) => value.Length is >= 4 and <= 6 && value.All(char.IsAsciiDigit);
        pin.PasswordChanged += (_, _) => hint.Text = pin.Password.Length == 0 || Valid(pin.Password) ? "" : "PIN должен содержать от 4 до 6 цифр.";
        async Task Enter()
        {
            if (!Valid(pin.Password)) throw new ClientException("PIN должен содержать от 4 до 6 цифр.");
            // The repeat field is shown and compared only when a new PIN is created.
            if (needsPin && pin.Password != repeat.Password) throw new ClientException("PIN не совпадает с повтором.");
            // The written PIN is kept: a retry after a failed password grant does not write it again.
            if (needsPin && !pinWritten) { await shell.Services.SignIn.SetPin(verified!, pin.Password); pinWritten = true; }
            signedIn = await shell.Services.SignIn.SignIn(phone, pin.Password);
            await Resume(Finish, "Вход подтверждён");
        }
        if (needsPin) Show("Создайте PIN", "PIN из 4–6 цифр защищает вход в аккаунт на этом компьютере.", pin, repeat, hint, Action("Сохранить и войти", Enter));
        else Show("Введите PIN", "Введите PIN вашего аккаунта.", pin, hint, Action("Войти", Enter));
    }

    private async Task Finish()
    {
        await shell.Services.SignIn.Profile(signedIn!);
        // Profile can finish after the view closed; the account is then not accepted and the main
        // view is not shown.
        if (closed) return;
        shell.Services.Accounts.Accept(signedIn!);
        shell.ShowMain();
    }

    /// <summary>
    /// Runs the step after a finished one; when it fails the finished step is confirmed and
    /// "Продолжить" runs the same step again.
    /// </summary>
    private async Task Resume(Func<Task> next, string done)
    {
        try { await next(); }
        catch (Exception failure) when (failure is not OperationCanceledException && !closed)
        {
            Show(done, "Соединение прервалось. Продолжите, когда связь восстановится.", Action("Продолжить", () => Resume(next, done)));
            error.Text = Ui.Error(failure);
        }
    }

    private Button Action(string text, Func<Task> work)
    {
        // Declared first so the handler can disable its own button while the work runs, which
        // blocks a double submit.
        Button button = null!;
        button = Ui.Button(text, async () =>
        {
            button.IsEnabled = false;
            error.Text = "";
            try { await work(); }
            catch (Exception failure) { if (!closed) error.Text = Ui.Error(failure); }
            finally { button.IsEnabled = true; }
        });
        button.Margin = new(0, 12, 0, 0);
        return button;
    }
}
