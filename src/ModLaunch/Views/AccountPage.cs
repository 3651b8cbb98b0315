/*
 * Draws the account screen anew on every Build, replacing Content: a notice when no service is
 * configured, a sign-in or sign-up form when signed out, or a tab bar with the chosen tab's panel
 * when signed in. Form mode, the last error, the typed name and e-mail and the current tab live in
 * fields, so each rebuild redraws from them. After signing in, signing up or signing out, Switched
 * clears what the wallet and commission panels had loaded for the previous account.
 */
using Avalonia;
using Avalonia.Controls;
using ModLaunch.Core;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// <summary>The account: sign up or in (name, e-mail, password) and the service's answer when it says no; signed in,
/// who you are, signing out, and the cloud sync of your setups; the wallet, your sales and (the owner's) commission.</summary>
public sealed class AccountPage(string tab) : Page
{
    /// <summary>
    /// True while the form is in sign-up mode, which shows the name box.
    /// </summary>
    bool _signUp;
    string _error = "";
    /// <summary>
    /// Set while a sign-in or sign-up request runs, so a second click during the await is ignored.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Kept across rebuilds through the TextChanged handlers; the password is not, so every rebuild
    /// clears it.
    /// </summary>
    string _name = "", _email = "";
    string _tab = tab;

    public override string Title => I18n.T("account.title");

    public override void Build()
    {
        var root = new StackPanel { Spacing = 16, Margin = new Thickness(28, 8, 28, 34) }.Fit(720);
        if (!Firebase.Configured) root.Children.Add(UiHelpers.Card(UiHelpers.Text(I18n.T("account.off"), "muted", wrap: true), 22));
        else if (!Account.SignedIn) root.Children.Add(Form());
        else
        {
            // The commission tab is offered only to Account.Owner.
            root.Children.Add(UiHelpers.TabBar([.. new[] { "profile", "wallet", "earnings", "commission" }.Where(t => t != "commission" || Account.Owner).Select(Tab)]));
            // Any tab id without its own panel, "profile" included, shows the profile.
            root.Children.Add(_tab switch
            {
                "wallet" => new WalletPanel(),
                "earnings" => MarketPage.Earnings(),
                "commission" => new CommissionPanel(),
                _ => Profile(),
            });
        }
        Content = new ScrollViewer { Content = root };
    }

    /// <summary>Another account: the wallet and commission loaded for the last one go.</summary>
    static void Switched()
    {
        WalletPanel.Reset();
        CommissionPanel.Reset();
    }

    Button Tab(string id)
    {
        var b = UiHelpers.Button(I18n.T("acc.tab." + id), () => { _tab = id; Build(); }, "tab");
        if (_tab == id) b.Classes.Add("active");
        return b;
    }

    Control Form()
    {
        // Built in both modes but hidden when signing in, so its text survives a switch of mode.
        var name = new TextBox { Watermark = I18n.T("account.name"), IsVisible = _signUp, Text = _name };
        var email = new TextBox { Watermark = I18n.T("account.email"), Text = _email };
        name.TextChanged += (_, _) => _name = name.Text ?? "";
        email.TextChanged += (_, _) => _email = email.Text ?? "";
        var password = new TextBox { Watermark = I18n.T("account.password"), PasswordChar = '•' };
        var go = UiHelpers.Button(I18n.T(_signUp ? "account.signUp" : "account.signIn"), async () =>
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // A ServiceError shows its localized "account.err." message when one exists, else
                // Firebase.Explain; an OfflineException goes to Firebase.Explain; other exceptions
                // are not caught here.
                if (_signUp) await Account.SignUp(name.Text ?? "", email.Text ?? "", password.Text ?? "");
                else await Account.SignIn(email.Text ?? "", password.Text ?? "");
                // Only reached on success: the error is cleared, cloud sync and the per-account
                // panels are reset, and the welcome toast uses the new account's name.
                _error = "";
                CloudFlow.OnAccount();
                Switched();
                MainWindow.Current?.Toast(I18n.T("account.welcome", ("name", Account.Get().Name ?? "")));
            }
            catch (ServiceError e) { _error = I18n.Has("account.err." + e.Code) ? I18n.T("account.err." + e.Code) : Firebase.Explain("account", e); }
            catch (OfflineException e) { _error = Firebase.Explain("account", e); }
            finally { _busy = false; }
            // Runs on success and on a caught error alike, after _busy is cleared.
            Build();
        }, "primary");
        // Switching between sign-in and sign-up clears the previous error.
        var other = UiHelpers.Button(I18n.T(_signUp ? "account.haveOne" : "account.new"), () => { _signUp = !_signUp; _error = ""; Build(); }, "ghost");
        var col = UiHelpers.Col(10, UiHelpers.Text(I18n.T(_signUp ? "account.signUp" : "account.signIn"), "h2"), name, email, password, UiHelpers.Row(8, go, other));
        if (_error != "") col.Children.Add(UiHelpers.Text(_error, "", null, UiHelpers.Res("Bad"), true));
        return UiHelpers.Card(col, 22);
    }

    Control Profile()
    {
        var me = Account.Get();
        var sync = new ToggleSwitch { IsChecked = CloudProfile.On, OnContent = "", OffContent = "", MinWidth = 0 };
        // The setting is saved on every toggle, without waiting for a sync.
        sync.IsCheckedChanged += (_, _) => { Settings.Data["cloudSync"] = sync.IsChecked == true; Settings.Save(); };
        // A missing or unparsable LastSync shows as "never synced".
        var last = CloudProfile.LastSync is { } at && DateTime.TryParse(at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? I18n.T("account.synced", ("when", UiHelpers.Ago(t))) : I18n.T("account.neverSynced");
        return UiHelpers.Col(16,
            UiHelpers.Card(UiHelpers.Col(8,
                UiHelpers.Text(me.Name ?? "", "h2"), UiHelpers.Text(me.Email ?? "", "muted"),
                UiHelpers.Button(I18n.T("account.signOut"), () => { Account.SignOut(); Switched(); Build(); }, "ghost")), 22),
            UiHelpers.Card(UiHelpers.Col(10,
                UiHelpers.Row(10, sync, UiHelpers.Col(2, UiHelpers.Text(I18n.T("account.cloud"), "h3"), UiHelpers.Text(I18n.T("account.cloud.hint"), "small muted", wrap: true))),
                UiHelpers.Text(last, "small muted"),
                UiHelpers.Button(I18n.T("account.syncNow"), async () => { await CloudFlow.Check(true); Build(); }, "", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10")), 22));
    }
}
