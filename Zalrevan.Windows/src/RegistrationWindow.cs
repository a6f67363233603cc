/*
 * Runs a two-step signup dialog: the user enters an email and gets a code, then enters that code
 * with a new password. The caller supplies three async delegates, send, verify and revoke, and
 * each step rebuilds the shared form panel and the step indicators. The busy flag allows one
 * request at a time across both steps. The closed flag, set when the window closes, makes pending
 * awaits stop before they touch controls. On success the token, password and address are exposed
 * as properties and DialogResult is set to true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Zalrevan.Windows;

internal sealed class RegistrationWindow : Window
{
    /// <summary>
    /// Called with the address and a flag: false for the first send from the email step, true for a
    /// resend from the code step.
    /// </summary>
    private readonly Func<string, bool, Task> send;
    /// <summary>
    /// Receives the address, the normalized code and the password, and returns the token that ends
    /// up in CreatedToken.
    /// </summary>
    private readonly Func<string, string, string, Task<string>> verify;
    /// <summary>
    /// Used only when verification finishes after the window has closed, so a token that nobody
    /// will read is handed back.
    /// </summary>
    private readonly Func<string, Task> revoke;
    private readonly StackPanel panel = new() { MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// The array length drives both the "Step n of 2" text and the number of indicator rows, and
    /// step numbers passed to Heading are 1-based indexes into it.
    /// </summary>
    private static readonly string[] Steps = ["Enter your email", "Enter the code and choose a password"];
    private readonly StackPanel stepList = new() { Margin = new Thickness(0, 22, 0, 0) };
    /// <summary>
    /// Stands in for the sidebar step list in narrow layouts; ApplyWidth toggles it opposite to the
    /// sidebar.
    /// </summary>
    private readonly TextBlock compactStep = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
    private readonly ScrollViewer brand = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// ApplyWidth switches this column between 340 and 0.
    /// </summary>
    private readonly ColumnDefinition brandColumn = new() { Width = new GridLength(BrandWidth) };
    /// <summary>
    /// A window narrower than 720, for example 700, counts as narrow.
    /// </summary>
    private const double BrandWidth = 340, NarrowWidth = 720;
    /// <summary>
    /// One timer for the window's lifetime that only refreshes the resend countdown; each code step
    /// swaps in its own Tick handler.
    /// </summary>
    private readonly DispatcherTimer resendTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// MinValue means no cooldown, so the first email submit never takes the skip-sending path.
    /// </summary>
    private DateTimeOffset nextSend = DateTimeOffset.MinValue;
    private string lastEmail = "";
    /// <summary>
    /// busy guards every request and the back button; closed lets awaited continuations skip all UI
    /// work and property updates.
    /// </summary>
    private bool busy, closed;
    /// <summary>
    /// Kept so the previous code step's handler can be detached, otherwise every visit would add
    /// another handler updating controls that are no longer shown.
    /// </summary>
    private EventHandler? resendTick;
    /// <summary>
    /// Set as soon as a send succeeds, so it is filled even if the user later cancels before
    /// verifying.
    /// </summary>
    public string? SubmittedEmail { get; private set; }

    public RegistrationWindow(ResourceDictionary resources, Func<string, bool, Task> send, Func<string, string, string, Task<string>> verify, Func<string, Task> revoke, string initialEmail)
    {
        this.send = send;
        this.verify = verify;
        this.revoke = revoke;
        Title = "Create account";
        // Capped at 860 and kept at least 340, otherwise the work area minus 40: a 1000-wide area
        // gives 860, 600 gives 560 (narrow), 300 gives 340.
        Width = Math.Min(860, Math.Max(BrandWidth, SystemParameters.WorkArea.Width - 40));
        MinWidth = BrandWidth; SizeToContent = SizeToContent.Height;
        // A 700-high work area gives 620, and a 400-high one hits the 360 floor; the scroll
        // viewers handle content taller than this.
        MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 80);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 15;
        Resources.MergedDictionaries.Add(resources);
        // Resource references resolve from the merged dictionary, which must define keys such as
        // Canvas, Text, Muted, Surface, Border, Action, OnAction, Danger and Success.
        SetResourceReference(BackgroundProperty, "Canvas"); SetResourceReference(ForegroundProperty, "Text");
        Content = Shell();
        SizeChanged += (_, _) => ApplyWidth(ActualWidth);
        // Uses Width for the first layout because ActualWidth is still zero before the window is
        // measured.
        ApplyWidth(Width);
        Closed += (_, _) => { closed = true; resendTimer.Stop(); };
        // Runs last because it fills panel, which Shell has already placed in the grid.
        ShowEmailStep(initialEmail);
    }
    public string? CreatedToken { get; private set; }
    public string? CreatedPassword { get; private set; }

    /// <summary>
    /// Builds a two-column grid with the branded sidebar (holding stepList) on the left and a
    /// scrolling form on the right, where compactStep sits above panel; later steps only refill
    /// panel and stepList.
    /// </summary>
    private Grid Shell()
    {
        StackPanel content = new();
        content.Children.Add(new Image { Source = MainWindow.BrandIcon(), Width = 56, Height = 56, HorizontalAlignment = HorizontalAlignment.Left });
        content.Children.Add(new TextBlock { Text = "One account for all your devices", FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 10) });
        TextBlock promise = new() { Text = "Use the same 49 account on Windows, Android and your other devices.", TextWrapping = TextWrapping.Wrap };
        promise.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        content.Children.Add(promise);
        AutomationProperties.SetName(stepList, "Signup steps");
        content.Children.Add(stepList);
        Border sidebar = new() { Child = content, Padding = new Thickness(32, 36, 28, 32), BorderThickness = new Thickness(0, 0, 1, 0) };
        sidebar.SetResourceReference(Border.BackgroundProperty, "Surface"); sidebar.SetResourceReference(Border.BorderBrushProperty, "Border");
        brand.Content = sidebar;
        AutomationProperties.SetAutomationId(brand, "SignupBrand");
        compactStep.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        AutomationProperties.SetAutomationId(panel, "SignupForm");
        StackPanel formWithStep = new() { Margin = new Thickness(36, 28, 36, 28) };
        formWithStep.Children.Add(compactStep); formWithStep.Children.Add(panel);
        ScrollViewer form = new() { Content = formWithStep, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid grid = new();
        grid.ColumnDefinitions.Add(brandColumn); grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(brand); Grid.SetColumn(form, 1); grid.Children.Add(form);
        return grid;
    }
    private void ApplyWidth(double width)
    {
        // In narrow mode the whole sidebar column disappears and compactStep shows instead, so the
        // step information appears in exactly one place.
        bool narrow = width < NarrowWidth;
        brandColumn.Width = new GridLength(narrow ? 0 : BrandWidth);
        brand.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        compactStep.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Rebuilds every indicator row on each call. For step 2, row 1 is complete (check mark, Action
    /// fill, no border) and row 2 is current (number 2, 2-pixel Action border).
    /// </summary>
    private void ShowStep(int step)
    {
        // step must be 1 or 2, since it indexes Steps directly.
        compactStep.Text = $"Step {step} of {Steps.Length}: {Steps[step - 1]}";
        stepList.Children.Clear();
        for (int i = 1; i <= Steps.Length; i++)
        {
            bool complete = i < step, current = i == step;
            Border marker = new()
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(complete ? 0 : current ? 2 : 1),
                Margin = new Thickness(0, 0, 12, 0)
            };
            marker.SetResourceReference(Border.BackgroundProperty, complete ? "Action" : "Surface");
            marker.SetResourceReference(Border.BorderBrushProperty, current ? "Action" : "Border");
            TextBlock number = new() { Text = complete ? "✓" : i.ToString(), FontWeight = FontWeights.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            number.SetResourceReference(TextBlock.ForegroundProperty, complete ? "OnAction" : current ? "Action" : "Muted");
            marker.Child = number;
            TextBlock text = new() { Text = Steps[i - 1], TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal };
            text.SetResourceReference(TextBlock.ForegroundProperty, current ? "Text" : "Muted");
            // The name spells out the state that the marker shows only by color and glyph.
            AutomationProperties.SetName(text, $"Step {i} of {Steps.Length}, {Steps[i - 1]}, {(complete ? "completed" : current ? "current step" : "not started")}");
            AutomationProperties.SetAutomationId(text, $"SignupStep{i}");
            DockPanel row = new() { Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(marker, Dock.Left);
            row.Children.Add(marker);
            row.Children.Add(text);
            stepList.Children.Add(row);
        }
    }

    /// <summary>
    /// Updates the indicators and appends a title and muted body to panel; callers clear panel
    /// first, and elements added afterwards follow in call order.
    /// </summary>
    private TextBlock Heading(int step, string title, string body)
    {
        ShowStep(step);
        panel.Children.Add(new TextBlock { Text = title, FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8), TextWrapping = TextWrapping.Wrap });
        TextBlock paragraph = new() { Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        paragraph.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(paragraph);
        return paragraph;
    }
    /// <summary>
    /// Focusable and marked as a polite live region, so messages written by Report are announced; a
    /// new one is made per step because panel is cleared.
    /// </summary>
    private TextBlock Status()
    {
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Focusable = true, Margin = new Thickness(0, 10, 0, 0) };
        AutomationProperties.SetAutomationId(status, "SignupStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        return status;
    }
    /// <summary>
    /// The error flag picks the Danger brush, and BringIntoView scrolls the form so the message is
    /// visible.
    /// </summary>
    private static void Report(TextBlock status, string message, bool error = false)
    {
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Danger" : "Text");
        status.Text = message; status.BringIntoView();
    }
    private void ShowEmailStep(string initialEmail)
    {
        // The timer is stopped because the countdown only belongs to the code step.
        resendTimer.Stop(); panel.Children.Clear();
        Button back = new() { Content = "← Back to sign in", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Left };
        // IsCancel also maps Escape to this button; closing here leaves DialogResult unset and
        // CreatedToken null.
        AutomationProperties.SetName(back, "Back to sign in"); back.Click += (_, _) => Close(); panel.Children.Add(back);
        Heading(1, "Create your account", "Enter your email. We'll send a 6-digit code to confirm it's yours.");
        TextBox email = new() { Text = initialEmail, MaxLength = 254 };
        AutomationProperties.SetName(email, "Email address"); AutomationProperties.SetAutomationId(email, "SignupEmail");
        panel.Children.Add(new Label { Content = "Email", Target = email }); panel.Children.Add(email);
        Button submit = new() { Content = "Send code", IsDefault = true, Margin = new Thickness(0, 16, 0, 0) };
        MainWindow.Primary(submit); AutomationProperties.SetName(submit, "Send code"); AutomationProperties.SetAutomationId(submit, "SignupSend");
        panel.Children.Add(submit);
        TextBlock status = Status(); panel.Children.Add(status);
        panel.Children.Add(new TextBlock { Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap, Text = "For privacy we show the same message whether or not this email already has an account. If it does, go back and sign in." });
        // Deferred to Input priority so focus is set after the new controls are loaded.
        Dispatcher.BeginInvoke(email.Focus, DispatcherPriority.Input);
        submit.Click += async (_, _) =>
        {
            if (busy) return;
            string address;
            // The policy's result is the address used from here on; a SafeFailure shows its
            // message and returns focus to the box.
            try { address = Zalrevan.Core.RegistrationPolicy.Email(email.Text); }
            catch (Zalrevan.Core.SafeFailure ex) { Report(status, ex.Message, true); email.Focus(); return; }
            // Resubmitting the same address (ignoring case) during the cooldown goes straight to
            // the code step without sending again; a different address sends even during the
            // cooldown.
            if (string.Equals(lastEmail, address, StringComparison.OrdinalIgnoreCase) && DateTimeOffset.UtcNow < nextSend)
            {
                ShowCodeStep(address);
                return;
            }
            busy = true; email.IsEnabled = false; submit.IsEnabled = false;
            submit.Content = "Sending…"; Report(status, "Sending your code…");
            try
            {
                await send(address, false);
                // If the window closed mid-send, nothing else is touched; the finally block also
                // checks closed.
                if (closed) return;
                SubmittedEmail = address;
                lastEmail = address;
                nextSend = DateTimeOffset.UtcNow + Zalrevan.Core.SignupCodePolicy.ResendCooldown;
                // Cleared before ShowCodeStep so the new step's first Update enables its buttons;
                // the finally block then re-enables email controls that are no longer in the
                // panel.
                busy = false;
                ShowCodeStep(address);
            }
            catch (Zalrevan.Core.SafeFailure ex) { if (!closed) Report(status, ex.Message, true); }
            catch (Exception) { if (!closed) Report(status, "Could not send the code. Please try again.", true); }
            finally
            {
                busy = false;
                if (!closed) { email.IsEnabled = true; submit.IsEnabled = true; submit.Content = "Send code"; }
            }
        };
    }
    private void ShowCodeStep(string address)
    {
        panel.Children.Clear();
        Button back = new() { Content = "← Use a different email", HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(back, "Use a different email");
        // Ignored while a request is running; the address is passed back to prefill the email box.
        back.Click += (_, _) => { if (!busy) ShowEmailStep(address); };
        panel.Children.Add(back);
        Heading(2, "Check your email", $"We sent a 6-digit code to {address}. It expires in 30 minutes.");
        // MaxLength allows up to 12 raw characters because the text is normalized before any
        // check.
        TextBox code = new() { MaxLength = 12, FontSize = 26, FontWeight = FontWeights.Bold, Width = 220, HorizontalAlignment = HorizontalAlignment.Left, TextAlignment = TextAlignment.Center };
        AutomationProperties.SetName(code, "6-digit confirmation code"); AutomationProperties.SetAutomationId(code, "SignupCode");
        panel.Children.Add(new Label { Content = "Confirmation code", Target = code }); panel.Children.Add(code);
        WrapPanel resendRow = new() { Margin = new Thickness(0, 8, 0, 0) };
        resendRow.Children.Add(new TextBlock { Text = "Not there? Check spam or junk.", VerticalAlignment = VerticalAlignment.Center });
        Button resend = new() { Margin = new Thickness(10, 0, 0, 0) };
        AutomationProperties.SetName(resend, "Send a new code"); AutomationProperties.SetAutomationId(resend, "SignupResend");
        resendRow.Children.Add(resend);
        panel.Children.Add(resendRow);
        PasswordBox password = new() { MaxLength = 1024, Margin = new Thickness(0, 0, 0, 6) };
        AutomationProperties.SetName(password, "Choose a password"); AutomationProperties.SetAutomationId(password, "SignupPassword");
        panel.Children.Add(new Label { Content = "Choose a password", Target = password, Margin = new Thickness(0, 14, 0, 0) });
        panel.Children.Add(password);
        TextBlock rule = new() { Text = "○ At least 12 characters" };
        panel.Children.Add(rule);
        Button submit = new() { Content = "Create account", IsDefault = true, Margin = new Thickness(0, 16, 0, 0) };
        MainWindow.Primary(submit); AutomationProperties.SetName(submit, "Create account"); AutomationProperties.SetAutomationId(submit, "SignupCreate");
        panel.Children.Add(submit);
        TextBlock status = Status(); panel.Children.Add(status);
        panel.Children.Add(new TextBlock { Text = "Creating an account does not start a subscription.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        // Recomputes all derived state from code, password, busy and nextSend; it runs on each
        // edit, each timer tick and around every request.
        void Update()
        {
            string normalized = Zalrevan.Core.SignupCodePolicy.Normalize(code.Text);
            bool longEnough = Zalrevan.Core.SignupCodePolicy.PasswordLongEnough(password.Password);
            rule.Text = $"{(longEnough ? "✓" : "○")} At least 12 characters";
            rule.SetResourceReference(TextBlock.ForegroundProperty, longEnough ? "Success" : "Muted");
            submit.IsEnabled = !busy && Zalrevan.Core.SignupCodePolicy.CanSubmit(normalized, password.Password);
            TimeSpan wait = nextSend - DateTimeOffset.UtcNow;
            resend.IsEnabled = !busy && wait <= TimeSpan.Zero;
            // Rounds up, so 42.3 seconds left shows "0:43".
            resend.Content = wait > TimeSpan.Zero ? $"Send a new code in 0:{Math.Ceiling(wait.TotalSeconds):00}" : "Send a new code";
            // Stops ticking once the cooldown ends; a successful resend restarts the timer.
            if (wait <= TimeSpan.Zero) resendTimer.Stop();
        }
        code.TextChanged += (_, _) => Update();
        password.PasswordChanged += (_, _) => Update();
        if (resendTick is not null) resendTimer.Tick -= resendTick;
        resendTick = (_, _) => Update();
        resendTimer.Tick += resendTick;
        resendTimer.Start();
        Update();
        Dispatcher.BeginInvoke(code.Focus, DispatcherPriority.Input);
        resend.Click += async (_, _) =>
        {
            // Re-checks the cooldown in case the button's enabled state is stale.
            if (busy || DateTimeOffset.UtcNow < nextSend) return;
            // Setting busy before Update disables both resend and submit for the duration.
            busy = true; Update(); Report(status, "Sending a new code…");
            try
            {
                await send(address, true);
                if (closed) return;
                // The cooldown is measured from when the resend finished.
                nextSend = DateTimeOffset.UtcNow + Zalrevan.Core.SignupCodePolicy.ResendCooldown;
                resendTimer.Start();
                Report(status, "If this address is waiting for confirmation, a new code is on its way. Use the newest email.");
            }
            catch (Zalrevan.Core.SafeFailure ex) { if (!closed) Report(status, ex.Message, true); }
            catch (Exception) { if (!closed) Report(status, "Could not send a new code. Please try again.", true); }
            finally
            {
                busy = false;
                if (!closed) Update();
            }
        };
        // A SafeFailure whose Status ShouldFallBackToLink accepts gets a fixed message pointing to
        // the emailed link, other SafeFailures show their own message, and anything else shows a
        // generic retry message.
        submit.Click += async (_, _) =>
        {
            string normalized = Zalrevan.Core.SignupCodePolicy.Normalize(code.Text);
            // Mirrors the submit button's enabled rule so the Enter key cannot bypass it.
            if (busy || !Zalrevan.Core.SignupCodePolicy.CanSubmit(normalized, password.Password)) return;
            // Inputs are locked so the values sent stay the ones shown.
            busy = true; code.IsEnabled = false; password.IsEnabled = false; Update();
            submit.Content = "Confirming…"; Report(status, "Confirming your code…");
            try
            {
                string token = await verify(address, normalized, password.Password);
                if (closed)
                {
                    // With no window left to report to, any revoke failure is ignored.
                    try { await revoke(token); }
                    catch (Exception) { }
                }
                else
                {
                    // A non-null CreatedToken also tells the finally block not to re-enable the
                    // form.
                    CreatedToken = token;
                    CreatedPassword = password.Password;
                    SubmittedEmail = address;
                    // When shown with ShowDialog, setting DialogResult closes the window and
                    // returns true to the caller.
                    DialogResult = true;
                }
            }
            catch (Zalrevan.Core.SafeFailure ex) when (Zalrevan.Core.SignupCodePolicy.ShouldFallBackToLink(ex.Status))
            { if (!closed) Report(status, "This server can't check codes yet. Open the confirmation link in your email, choose your password there, then sign in.", true); }
            catch (Zalrevan.Core.SafeFailure ex) { if (!closed) Report(status, ex.Message, true); }
            catch (Exception) { if (!closed) Report(status, "Could not confirm the code. Please try again.", true); }
            finally
            {
                busy = false;
                // The form is re-enabled only after a failure; after success the window is
                // closing.
                if (!closed && CreatedToken is null) { code.IsEnabled = true; password.IsEnabled = true; submit.Content = "Create account"; Update(); }
            }
        };
    }
}
