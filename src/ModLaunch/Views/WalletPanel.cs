/*
 * Shows the signed-in user's wallet: the balance, four totals, any pending top-up and payout
 * requests, the ledger with a consistency verdict, and fee notes, plus dialogs that file a top-up
 * or payout request. All state sits in static fields shared by every instance, so a newly built
 * panel reuses data that is already loaded. Render reads that state, and when nothing is loaded
 * and no error is recorded it starts Load on a background task; Load fills _data or _error and
 * posts Render back to the UI thread. Reload clears the state and renders again, and the dialogs
 * call it after a request succeeds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// <summary>
/// The wallet — balance, top-up and payout.
/// </summary>
/// <remarks>
/// <para>
/// Wallet — баланс, пополнение и вывод.
/// </para>
/// </remarks>
public sealed class WalletPanel : UserControl
{
    /// <summary>
    /// Null until a Load or Demo fills it, and again after Reset; Render treats a non-null value as
    /// ready to show.
    /// </summary>
    static Data? _data;
    /// <summary>
    /// While set, Render shows the error card and does not call Load again, so only Reload, Reset
    /// or Demo leave the error state.
    /// </summary>
    static string? _error;
    /// <summary>
    /// Keeps a second Load from starting while one is running; because the field is static, the
    /// guard covers every panel instance.
    /// </summary>
    static bool _loading;

    /// <summary>
    /// Demo mode: load the panel with prepared data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Демо-режим: загрузить панель подготовленными данными.
    /// </para>
    /// </remarks>
    public static void Demo(Data d)
    {
        // With _data set, Render skips the sign-in card even when no account is signed in.
        _data = d;
        // Render checks _error before _data, so a leftover error would hide the demo data.
        _error = null;
    }

    /// <summary>
    /// Drop the loaded data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Сбросить загруженные данные.
    /// </para>
    /// </remarks>
    public static void Reset()
    {
        // An in-flight Load is not cancelled here; when it finishes it still writes _data or
        // _error and posts a Render.
        _data = null;
        _error = null;
    }

    /// <summary>
    /// The first Render of an empty panel starts Load and shows placeholders until the data
    /// arrives.
    /// </summary>
    public WalletPanel() => Render();

    void Reload()
    {
        // Clearing first makes the following Render see neither data nor error, so it calls Load.
        Reset();
        // Describe looks up titles in MarketData.All, so that list is reloaded before the ledger
        // is drawn again.
        MarketData.Reload();
        Render();
    }

    void Load()
    {
        // In screenshot mode nothing fills the state, so the panel stays on placeholders unless
        // Demo supplied data.
        if (_loading || Program.Screenshot)
            return;
        _loading = true;
        // Before the balance is read, the pending sales are claimed:
        // the figure has to be current.
        Task.Run(async () =>
        {
            try
            {
                // These stay zero if claiming fails, and Render then shows no claimed-sales
                // banner.
                int claimed = 0;
                long claimedAmount = 0;
                // A ServiceError from claiming is swallowed so the wallet still shows; any other
                // exception falls through to the outer catch.
                try
                {
                    (claimed, claimedAmount) = await Market.ClaimSales();
                }
                catch (ServiceError)
                {
                }
                // Wallet and ledger are not guarded separately: a failure here goes to the outer
                // catch and becomes the error card.
                Wallet wallet = await Market.MyWallet(false);
                var ledger = await Market.MyLedger(100);
                // Empty defaults mean a ServiceError from either list only leaves the pending
                // section short, instead of failing the whole panel.
                var payouts = new List<Payout>();
                var topups = new List<TopUp>();
                try
                {
                    payouts = await Market.MyPayouts();
                }
                catch (ServiceError)
                {
                }
                try
                {
                    topups = await Market.MyTopUps();
                }
                catch (ServiceError)
                {
                }
                // The record is built after every await, so Render never sees a half-filled state.
                _data = new Data(wallet, ledger, payouts, topups, claimed, claimedAmount);
            }
            catch (Exception e)
            {
                // Market.Explain turns the exception into the text shown in the error card.
                _error = Market.Explain(e);
            }
            // Cleared on both success and failure, so a later Reload can start a new Load.
            _loading = false;
            // Render builds controls, which must happen on the UI thread; Post queues it there
            // from the thread pool.
            Dispatcher.UIThread.Post(Render);
        });
    }

    void Render()
    {
        // Each call rebuilds the whole content and replaces what was there, so Render can run any
        // number of times.
        StackPanel root = UiHelpers.Col(12);
        Content = root;
        // Signed-out users without data get the sign-in prompt, and no Load is started.
        if (!Account.SignedIn && _data is null)
        {
            root.Children.Add(UiHelpers.Card(UiHelpers.Col(10,
                UiHelpers.Icon("M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0", 26, UiHelpers.Res("Brand2")),
                UiHelpers.Text(I18n.T("v95.w.signin"), "h3"),
                UiHelpers.Text(I18n.T("v95.w.signin.text"), "muted", null, null, true),
                UiHelpers.Button(I18n.T("aside.login"), () => MainWindow.Current?.Navigate(() => new AccountPage("profile")),
                    "primary", "M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2 M12 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z")), 24));
            return;
        }
        // Execution continues after this call: _data is still null, so the placeholder branch
        // below runs while Load works.
        if (_data is null && _error is null)
            Load();
        if (_error is not null)
        {
            root.Children.Add(UiHelpers.Card(UiHelpers.Col(10,
                UiHelpers.Text(_error, "muted", null, null, true),
                UiHelpers.Button(I18n.T("cr.refresh"), Reload, "", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10")), 22));
            return;
        }
        // The skeleton mirrors the loaded layout: two blocks in a 5:7 split, then a tall block for
        // the ledger.
        if (_data is not { } d)
        {
            var h = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("5*,7*"),
                ColumnSpacing = 12,
                Height = 210,
            };
            h.Children.Add(StoreKit.Placeholder());
            var ph = StoreKit.Placeholder();
            Grid.SetColumn(ph, 1);
            h.Children.Add(ph);
            root.Children.Add(h);
            root.Children.Add(StoreKit.Placeholder(double.NaN, 260));
            return;
        }
        // Balance on the left, totals on the right.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("5*,7*"), ColumnSpacing = 12 };
        top.Children.Add(BalanceCard(d));
        // The margins leave 6 on each inner edge, so two neighbouring cards are 6 + 6 = 12 apart,
        // matching the 12 of ColumnSpacing in the outer grid.
        var totals = new UniformGrid { Columns = 2, Rows = 2 };
        totals.Children.Add(Total("M18 20V10 M12 20V4 M6 20v-6", I18n.T("st.earned"), d.Wallet.Earned, UiHelpers.Res("Good"), new Thickness(0, 0, 6, 6)));
        totals.Children.Add(Total("M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0", I18n.T("acc.spent"), d.Wallet.Spent, null, new Thickness(6, 0, 0, 6)));
        totals.Children.Add(Total("M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12", I18n.T("acc.paidOut"), d.Wallet.PaidOut, null, new Thickness(0, 6, 6, 0)));
        totals.Children.Add(Total("M12 5v14 M5 12h14", I18n.T("v95.w.toppedUp"), d.Wallet.ToppedUp, null, new Thickness(6, 6, 0, 0)));
        Grid.SetColumn(totals, 1);
        top.Children.Add(totals);
        root.Children.Add(top);
        // Appears only when Load claimed at least one sale, or when Demo data sets Claimed.
        if (d.Claimed > 0)
            root.Children.Add(Banner("M20 6L9 17l-5-5", UiHelpers.Res("Good"),
                I18n.T("v95.w.claimed", ("n", d.Claimed), ("sum", Market.Money(d.ClaimedAmount)))));
        // Requests still pending.
        var pending = d.TopUps.Where(t => t.Status == "pending")
            .Select(t => (t.Created, "M12 5v14 M5 12h14", I18n.T("acc.h.topup"), "+" + Market.Money(t.Amount), t.Reference))
            .Concat(d.Payouts.Where(p => p.Status == "pending")
                .Select(p => (p.Created, "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12", I18n.T("acc.h.payout"), "−" + Market.Money(p.Amount), p.Method)))
            .OrderByDescending(x => x.Created).ToList();
        // The query above merges pending top-ups and payouts into one tuple shape, newest first: a
        // top-up gets a plus sign and its transfer reference as the note, a payout gets a minus
        // sign and its method.
        if (pending.Count > 0)
        {
            var p = UiHelpers.Col(4);
            // An empty note adds no " · " separator after the relative time.
            foreach (var (at, ico, title, amount, note) in pending)
                p.Children.Add(Line(ico, UiHelpers.Res("Warn"), title, UiHelpers.Ago(at).Trim() + (note != "" ? " · " + note : ""),
                    amount, I18n.T("acc.status.pending"), UiHelpers.Res("Warn")));
            root.Children.Add(Section(I18n.T("v95.w.pending"), I18n.T("v95.w.pending.text"), p));
        }
        // The wallet's ledger.
        var body = UiHelpers.Col(2);
        // With no entries, the consistency verdict below is skipped as well.
        if (d.Ledger.Count == 0)
            body.Children.Add(UiHelpers.Text(I18n.T("v95.w.empty"), "muted", null, null, true));
        foreach (LedgerEntry e in d.Ledger)
        {
            (string icon, IBrush color, string title, string sub) = Describe(e);
            // The amount is shown as a sign plus its magnitude: an Amount of -250 becomes "−"
            // followed by Market.Money(250).
            string sign = e.Amount > 0 ? "+" : "−";
            // The time is shown in local time; an entry without Created shows only the sub text.
            body.Children.Add(Line(icon, color, title,
                (e.Created?.ToLocalTime().ToString("d MMM yyyy, HH:mm", I18n.Culture) ?? "") + (sub != "" ? " · " + sub : ""),
                sign + Market.Money(Math.Abs(e.Amount)), I18n.T("v95.w.after", ("sum", Market.Money(e.Balance))),
                e.Amount > 0 ? UiHelpers.Res("Good") : UiHelpers.Res("Text")));
        }
        Control? verdict = null;
        // The ledger entries are checked against the wallet's totals and sequence, which are
        // packed into a WalletState.
        if (d.Ledger.Count > 0)
        {
            bool consistent = Ledger.Consistent(d.Ledger, new WalletState(
                d.Wallet.Balance, d.Wallet.Earned, d.Wallet.Spent, d.Wallet.PaidOut, d.Wallet.ToppedUp,
                d.Wallet.Seq, null));
            verdict = UiHelpers.Row(6,
                UiHelpers.Icon(consistent
                        ? "M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z"
                        : "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01",
                    14, consistent ? UiHelpers.Res("Good") : UiHelpers.Res("Bad")),
                new TextBlock
                {
                    Text = I18n.T(consistent ? "v95.w.check.ok" : "v95.w.check.bad"),
                    FontSize = 12,
                    Foreground = consistent ? UiHelpers.Res("Good") : UiHelpers.Res("Bad"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
        }
        // The refresh button is always shown; when a verdict exists, the two share one row.
        Button refreshBtn = UiHelpers.Button("", Reload, "icon ghost", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10", I18n.T("cr.refresh"));
        root.Children.Add(Section(I18n.T("v95.w.ledger"), I18n.T("v95.w.ledger.text"), body,
            verdict is null ? refreshBtn : UiHelpers.Row(8, verdict, refreshBtn)));
        // How it works.
        var how = UiHelpers.Col(8);
        // Each of the three lines receives Market.FeePercent as its "fee" parameter.
        foreach (string k in new[] { "v95.w.how.1", "v95.w.how.2", "v95.w.how.3" })
            how.Children.Add(UiHelpers.Row(10, UiHelpers.Icon("M20 6L9 17l-5-5", 14, UiHelpers.Res("Brand2")),
                UiHelpers.Text(I18n.T(k, ("fee", Market.FeePercent)), "small muted", null, null, true)));
        root.Children.Add(Section(I18n.T("v95.w.how"), null, how));
    }

    /// <summary>
    /// A card with a heading and a subtitle.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Карточка с заголовком и подзаголовком.
    /// </para>
    /// </remarks>
    static Control Section(string title, string? sub, Control body, Control? right = null)
    {
        // The right-hand control is added before the heading because a DockPanel fills the
        // leftover space with its last child, so the heading takes whatever the docked control
        // leaves.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        if (right is not null)
        {
            right.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(right, Dock.Right);
            head.Children.Add(right);
        }
        // The subtitle is optional: Render passes null for the "how it works" card.
        var heading = UiHelpers.Col(2, Tags2.Eyebrow(title, UiHelpers.Res("Text"), 12));
        if (sub is not null)
            heading.Children.Add(UiHelpers.Text(sub, "small muted", null, null, true));
        head.Children.Add(heading);
        // The heading row and the body are stacked with no gap; the heading's own bottom margin of
        // 12 spaces them.
        return new Border { Classes = { "card" }, Padding = new Thickness(18, 16),
            Child = UiHelpers.Col(0, head, body) };
    }

    /// <summary>
    /// A stripe with an icon.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Полоска со значком.
    /// </para>
    /// </remarks>
    static Control Banner(string icon, IBrush tint, string text) => new Border
    {
        Classes = { "card" },
        Padding = new Thickness(16, 12),
        BorderBrush = tint,
        BorderThickness = new Thickness(1),
        Child = UiHelpers.Row(10, UiHelpers.Icon(icon, 18, tint),
            new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center }),
    };

    /// <summary>
    /// The wallet's balance.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Баланс кошелька.
    /// </para>
    /// </remarks>
    Control BalanceCard(Data d)
    {
        // Two mixes of the accent colour form a diagonal gradient from the top-left corner to the
        // bottom-right.
        Color accent = Tags2.Accent;
        var card = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Look.Mix(accent, Colors.Black, 0.10), 0),
                    new GradientStop(Look.Mix(accent, Avalonia.Media.Color.Parse("#E83E8C"), 0.55), 1),
                },
            },
        };
        var amount = new TextBlock
        {
            Text = Market.Money(d.Wallet.Balance),
            FontFamily = Tags2.Display,
            FontSize = 38,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            LetterSpacing = -1,
        };
        // Top-up and payout dialogs get Reload as their callback, so a successful request
        // refreshes the panel.
        Button topUp = UiHelpers.Button(I18n.T("v95.w.topup"), () =>
        {
            TopUpDialog(Reload);
        }, "hero-ghost", "M12 5v14 M5 12h14");
        Button payout = UiHelpers.Button(I18n.T("v95.w.payout"), () =>
        {
            // The dialog receives the balance as of this render, not a freshly fetched value.
            PayoutDialog(d.Wallet.Balance, Reload);
        }, "hero-ghost", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12");
        // Payout is disabled below Market.MinPayout, and the tooltip then states that minimum.
        payout.IsEnabled = d.Wallet.Balance >= Market.MinPayout;
        if (!payout.IsEnabled)
            ToolTip.SetTip(payout, I18n.T("v95.w.payout.min", ("min", Market.Money(Market.MinPayout))));
        Control inner = UiHelpers.Col(8,
            Tags2.Eyebrow(I18n.T("st.balance"), UiHelpers.Hex("#F1EEFF"), 11), amount,
            new TextBlock { Text = I18n.T("v95.w.balance.text"), FontSize = 12.5,
                Foreground = UiHelpers.Hex("#EDE9FF"), TextWrapping = TextWrapping.Wrap },
            UiHelpers.Row(8, topUp, payout));
        inner.Margin = new Thickness(22, 18);
        inner.VerticalAlignment = VerticalAlignment.Center;
        // The Panel stacks gradient, scanlines and content in that order, so later children are
        // drawn on top; ClipToBounds keeps the gradient inside the card.
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true,
            MinHeight = 200,
            Child = new Panel { Children = { card, Tags2.Scanlines(), inner } },
        };
    }

    /// <summary>
    /// The label is uppercased with the app culture; a null colour falls back to the Text brush.
    /// </summary>
    static Control Total(string icon, string label, long value, IBrush? color, Thickness margin) => new Border
    {
        Classes = { "card" },
        Padding = new Thickness(16, 14),
        Margin = margin,
        Child = UiHelpers.Col(8,
            UiHelpers.Row(8, UiHelpers.Icon(icon, 15, UiHelpers.Res("Brand2")),
                new TextBlock { Text = label.ToUpper(I18n.Culture), FontSize = 10.5,
                    FontWeight = FontWeight.Bold, LetterSpacing = 1.1, Foreground = UiHelpers.Res("Muted"),
                    VerticalAlignment = VerticalAlignment.Center }),
            new TextBlock { Text = Market.Money(value), FontFamily = Tags2.Display, FontSize = 22,
                FontWeight = FontWeight.Bold, Foreground = color ?? UiHelpers.Res("Text") }),
    };

    static Control Line(string icon, IBrush tint, string title, string sub, string sum, string after, IBrush sumColor)
    {
        // A solid tint is reused at alpha 40 out of 255 as a faint background, while any other
        // brush kind falls back to BrandSoft.
        var dot = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(11),
            Background = tint is ISolidColorBrush s
                ? new SolidColorBrush(Avalonia.Media.Color.FromArgb(40, s.Color.R, s.Color.G, s.Color.B))
                : UiHelpers.Res("BrandSoft"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = UiHelpers.Icon(icon, 16, tint),
        };
        StackPanel txt = UiHelpers.Col(1,
            new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 13.5,
                TextTrimming = TextTrimming.CharacterEllipsis },
            new TextBlock { Text = sub, FontSize = 11.5, Foreground = UiHelpers.Res("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis });
        txt.VerticalAlignment = VerticalAlignment.Center;
        StackPanel amt = UiHelpers.Col(1,
            new TextBlock { Text = sum, FontWeight = FontWeight.Bold, FontSize = 14, Foreground = sumColor,
                HorizontalAlignment = HorizontalAlignment.Right },
            new TextBlock { Text = after, FontSize = 11.5, Foreground = UiHelpers.Res("Faint"),
                HorizontalAlignment = HorizontalAlignment.Right });
        amt.VerticalAlignment = VerticalAlignment.Center;
        // Auto,*,Auto gives the middle text column the leftover width, where long titles are cut
        // with an ellipsis.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        row.Children.Add(dot);
        Grid.SetColumn(txt, 1);
        row.Children.Add(txt);
        Grid.SetColumn(amt, 2);
        row.Children.Add(amt);
        return new Border { Classes = { "store-row" }, Padding = new Thickness(8, 7), CornerRadius = new CornerRadius(10), Child = row };
    }

    /// <summary>
    /// How to describe an operation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Чем описать операцию.
    /// </para>
    /// </remarks>
    static (string icon, IBrush color, string title, string sub) Describe(LedgerEntry e)
    {
        // Title lookup order: the title from MarketData.All whose Id equals e.Ref, then a
        // non-empty Note, then Ref itself.
        string name()
        {
            string? t = MarketData.All.FirstOrDefault(l => l.Id == e.Ref)?.Title
                        ?? (e.Note != "" ? e.Note : null);
            return t ?? e.Ref;
        }
        switch (e.Kind)
        {
            case "purchase":
                // For purchases a non-empty Note wins over the catalogue lookup, the reverse of
                // the order inside name().
                return ("M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0", UiHelpers.Res("Brand2"),
                    I18n.T("v95.w.k.purchase", ("title", e.Note != "" ? e.Note : name())), "");
            case "sale":
                // Sales always use name() and note the marketplace fee percentage in the sub line.
                return ("M18 20V10 M12 20V4 M6 20v-6", UiHelpers.Res("Good"), I18n.T("v95.w.k.sale", ("title", name())),
                    I18n.T("v95.w.k.sale.sub", ("fee", Market.FeePercent)));
            case "payout":
                return ("M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12", UiHelpers.Res("Warn"), I18n.T("v95.w.k.payout"), "");
            case "payout-return":
                return ("M3 7v6h6 M21 17a9 9 0 0 0-15-6.7L3 13", UiHelpers.Res("Good"), I18n.T("v95.w.k.return"), e.Note);
            case "topup":
                return ("M12 5v14 M5 12h14", UiHelpers.Res("Good"), I18n.T("v95.w.k.topup"), "");
            case "fee":
                // Fee entries follow the purchase rule: Note first, then name().
                return ("M19 5L5 19 M6.5 9a2.5 2.5 0 1 0 0-5 2.5 2.5 0 0 0 0 5z M17.5 20a2.5 2.5 0 1 0 0-5 2.5 2.5 0 0 0 0 5z", UiHelpers.Res("Good"),
                    I18n.T("v14.w.k.fee", ("title", e.Note != "" ? e.Note : name())), I18n.T("v14.w.k.fee.sub"));
            case "grant":
                return ("M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z", UiHelpers.Res("Brand2"), I18n.T("v95.w.k.grant"), e.Note);
            default:
                // Unknown kinds show the raw kind string as the title, so new kinds still appear
                // in the list.
                return ("M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M12 16v-4 M12 8h.01", UiHelpers.Res("Muted"), e.Kind, e.Note);
        }
    }

    /// <summary>
    /// Top up the wallet: a request with the amount and the transfer reference.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Пополнение кошелька: заявка с суммой и ссылкой на перевод.
    /// </para>
    /// </remarks>
    static void TopUpDialog(Action done)
    {
        // With no main window there is nowhere to host the dialog, so it is simply not shown.
        MainWindow? w = MainWindow.Current;
        if (w is null)
            return;
        // The account id is displayed and copyable so the user can quote it with the transfer; it
        // is empty when Uid is null.
        string uid = Account.Uid ?? "";
        var amount = new TextBox { Watermark = "500", Width = 160 };
        StackPanel presets = UiHelpers.Row(6);
        // Each chip writes its integer into the amount box in the app culture; foreach gives every
        // lambda its own p.
        foreach (int p in new[] { 100, 300, 500, 1000 })
        {
            Button chip = UiHelpers.Button($"{p} {Market.Currency}",
                () => amount.Text = p.ToString(I18n.Culture), "chip");
            chip.Padding = new Thickness(10, 4);
            presets.Children.Add(chip);
        }
        var reference = new TextBox { Watermark = I18n.T("acc.topup.ref"), MaxLength = 300 };
        StackPanel fields = UiHelpers.Col(12,
            UiHelpers.Text(I18n.T("acc.topup.text"), "muted", null, null, true),
            UiHelpers.Row(8, UiHelpers.Text(I18n.T("acc.topup.id"), "small muted"),
                new SelectableTextBlock { Text = uid, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                UiHelpers.Button("", async () =>
                {
                    // The clipboard may be unavailable, and the toast appears only after the text
                    // is actually set.
                    IClipboard? clip = TopLevel.GetTopLevel(w)?.Clipboard;
                    if (clip is not null)
                    {
                        await clip.SetTextAsync(uid);
                        w.Toast(I18n.T("acc.copied"));
                    }
                }, "icon ghost", "M9 9h13v13H9z M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1", I18n.T("acc.copy"))));
        // A direct payment link with the account id filled in.
        if (Market.TopUpUrl != "")
            fields.Children.Add(UiHelpers.Button(I18n.T("acc.topup.pay"),
                () => UiHelpers.OpenUrl(Market.TopUpUrl.Replace("{uid}", uid)), "",
                "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6 M15 3h6v6 M10 14L21 3"));
        fields.Children.Add(UiHelpers.Col(6, UiHelpers.Text(I18n.T("v95.w.amount"), "small muted"),
            UiHelpers.Row(8, amount, UiHelpers.Text(Market.Currency, "muted")), presets));
        fields.Children.Add(UiHelpers.Col(6, UiHelpers.Text(I18n.T("acc.topup.ref"), "small muted"), reference));
        Button send = UiHelpers.Button(I18n.T("acc.topup.send"), async () =>
        {
            // An unparseable or zero amount is rejected before the reference is checked, so the
            // amount error comes first.
            if (Market.ParseMoney(amount.Text) is not { } a || a == 0)
            {
                w.Toast(I18n.T("mk.f.price.bad"), true);
                return;
            }
            // A top-up needs a transfer reference, while the payout dialog sends its method text
            // even when it is empty.
            if (string.IsNullOrWhiteSpace(reference.Text))
            {
                w.Toast(I18n.T("v95.w.ref.need"), true);
                return;
            }
            try
            {
                await Market.RequestTopUp(a, reference.Text ?? "");
                // The dialog closes and done runs only on success; on failure it stays open with a
                // toast so the user can retry.
                w.CloseDialog();
                w.Toast(I18n.T("acc.topup.sent"));
                done();
            }
            catch (Exception ex)
            {
                w.Toast(Market.Explain(ex), true);
            }
        }, "primary", "M20 6L9 17l-5-5");
        w.Dialog(I18n.T("acc.wallet.topup"), fields, 520,
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog, ""), send);
    }

    /// <summary>
    /// Request a payout from the wallet.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Заявка на вывод из кошелька.
    /// </para>
    /// </remarks>
    static void PayoutDialog(long balance, Action done)
    {
        MainWindow? w = MainWindow.Current;
        if (w is null)
            return;
        // The hint shows the minimum in whole units using integer division: a MinPayout of 5000
        // shows "50".
        var amount = new TextBox { Watermark = (Market.MinPayout / 100).ToString(I18n.Culture), Width = 160 };
        Button maxBtn = UiHelpers.Button(I18n.T("acc.payout.all"),
            () => amount.Text = (balance / 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            "chip");
        maxBtn.Padding = new Thickness(10, 4);
        var method = new TextBox { Watermark = I18n.T("acc.payout.method"), MaxLength = 300 };
        StackPanel fields = UiHelpers.Col(12,
            UiHelpers.Text(I18n.T("acc.payout.text", ("min", Market.Money(Market.MinPayout))), "muted", null, null, true),
            UiHelpers.Text(I18n.T("v95.w.available", ("sum", Market.Money(balance))), "h3"),
            UiHelpers.Col(6, UiHelpers.Text(I18n.T("v95.w.amount"), "small muted"),
                UiHelpers.Row(8, amount, UiHelpers.Text(Market.Currency, "muted"), maxBtn)),
            UiHelpers.Col(6, UiHelpers.Text(I18n.T("acc.payout.method"), "small muted"), method));
        Button send = UiHelpers.Button(I18n.T("acc.payout.send"), async () =>
        {
            // Only the amount is validated here; the method text is passed as typed, with an empty
            // string when null.
            if (Market.ParseMoney(amount.Text) is not { } a || a == 0)
            {
                w.Toast(I18n.T("mk.f.price.bad"), true);
                return;
            }
            try
            {
                await Market.RequestPayout(a, method.Text ?? "");
                // As with top-ups, success closes the dialog and reloads the panel, while an error
                // leaves the form filled in.
                w.CloseDialog();
                w.Toast(I18n.T("acc.payout.sent"));
                done();
            }
            catch (Exception ex)
            {
                w.Toast(Market.Explain(ex), true);
            }
        }, "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12");
        w.Dialog(I18n.T("acc.payout"), fields, 520,
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog, ""), send);
    }

    /// <summary>
    /// What is on the screen.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Что на экране.
    /// </para>
    /// </remarks>
    public sealed record Data(Wallet Wallet, List<LedgerEntry> Ledger, List<Payout> Payouts, List<TopUp> TopUps,
        int Claimed, long ClaimedAmount);
}
