/*
 * Shows the owner their commission on sales: summary tiles, a slider to set the percent, a button
 * to claim pending money and a table of recent sales. Render rebuilds the whole content each time
 * from the static cache _sales/_error. When both are empty it calls Load, which fetches on a
 * background thread and posts Render back to the UI thread. Save and Claim set _busy and re-render
 * so buttons go disabled, then await the Commission call, put the outcome in _note, clear _busy
 * and render again. Non-owners get only a notice.
 */
namespace ModLaunch.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Social;

/// <summary>
/// Комиссия с каждой продажи — учёт и вывод. Видит только хозяин.
/// </summary>
public sealed class CommissionPanel : UserControl
{
    /// <summary>Кеш загруженных продаж: экран можно перерисовать без перезагрузки.</summary>
    static List<FeeSale>? _sales;

    /// <summary>
    /// Set by Load on failure. While it is non-null, Render shows the error card instead of
    /// starting another load, so a failing request does not repeat on every render.
    /// </summary>
    static string? _error;
    /// <summary>
    /// Static like the cache, so a second render, even from another instance, does not start a
    /// parallel load while one is running.
    /// </summary>
    static bool _loading;

    /// <summary>Сообщение об итоге последнего действия: «выведено 450,00 ₽».</summary>
    string? _note;

    /// <summary>Запрос идёт: на кнопках не дать нажать снова.</summary>
    bool _busy;

    /// <summary>
    /// The first render with an empty cache starts Load and shows the spinner.
    /// </summary>
    public CommissionPanel() => Render();

    /// <summary>Сбросить кеш: дёрнули руками или ведём другой аккаунт.</summary>
    public static void Reset()
    {
        // With both cleared, the next Render takes the loading branch and fetches again. _note is
        // per instance and is not touched here.
        _sales = null;
        _error = null;
    }

    /// <summary>
    /// Runs on the thread pool and is not awaited. Every exception is caught inside, so nothing
    /// escapes the discarded task.
    /// </summary>
    void Load()
    {
        if (_loading) return;
        _loading = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // Awaited before the sales fetch, so if it throws, AllSales is skipped and the
                // catch stores the explained error.
                await Market.LoadFee(true);
                _sales = await Commission.AllSales();
                _error = null;
            }
            catch (Exception ex)
            {
                _error = Market.Explain(ex);
                _sales = null;
            }

            // Cleared on both paths. Render is posted because controls may only be touched on the
            // UI thread.
            _loading = false;
            Dispatcher.UIThread.Post(Render);
        });
    }

    void Render()
    {
        var col = UiHelpers.Col(gap: 18);

        if (!Account.Owner)
        {
            col.Children.Add(UiHelpers.Card(UiHelpers.Text(I18n.T("v14.fee.ownerOnly"), "muted",
                wrap: true), padding: 22));
            Content = col;
            return;
        }

        // Nothing loaded and no error yet. Load's posted Render will later land in the data branch
        // or the error branch.
        if (_sales == null && _error == null)
        {
            Load();
            col.Children.Add(UiHelpers.Card(UiHelpers.Row(12,
                new ProgressBar { IsIndeterminate = true, Width = 120 },
                UiHelpers.Text(I18n.T("v14.fee.loading"), "muted")), padding: 22));
            Content = col;
            return;
        }

        if (_error != null)
        {
            // The refresh button calls Reset and then Render, which re-enters the loading branch
            // above.
            col.Children.Add(UiHelpers.Card(UiHelpers.Col(10,
                UiHelpers.Text(I18n.T("v14.fee.error"), "h3"),
                UiHelpers.Text(_error, "small muted", wrap: true),
                UiHelpers.Text(I18n.T("v14.fee.rules"), "small muted", wrap: true),
                UiHelpers.Button(I18n.T("cr.refresh"), () => { Reset(); Render(); },
                    icon: "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10")), padding: 22));
            Content = col;
            return;
        }

        // Non-null here, because the both-null case and the error case have already returned.
        var sales = _sales!;
        var sum = Commission.Summary(sales);

        // ---- четыре числа сверху: процент, как сейчас, всего, к выводу ---
        var stats = new UniformGrid { Columns = 4 };
        stats.Children.Add(Stat(I18n.T("v14.fee.percent"), $"{sum.Percent} %", I18n.T("v14.fee.percent.sub")));
        stats.Children.Add(Stat(I18n.T("v14.fee.total"), Market.Money(sum.Total),
            I18n.T("v14.fee.total.sub", ("n", sum.Sales))));
        stats.Children.Add(Stat(I18n.T("v14.fee.pending"), Market.Money(sum.Pending),
            I18n.T("v14.fee.pending.sub")));
        stats.Children.Add(Stat(I18n.T("v14.fee.turnover"), Market.Money(sum.Turnover),
            I18n.T("v14.fee.turnover.sub")));
        col.Children.Add(stats);

        // ---- процент: ползунок и сразу же, сколько достанется --------------
        var value = new TextBlock
        {
            FontSize = 22, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, MinWidth = 64,
        };
        var example = UiHelpers.Text("", "small muted", wrap: true);
        // Snaps to whole percents from 0 to 50 and starts at the percent from the summary.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 50,
            Value = sum.Percent,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Width = 320,
            VerticalAlignment = VerticalAlignment.Center,
        };
        void UpdateExample()
        {
            // Amounts are in minor units (19900 is 199,00 ₽). For p = 15: fee = 19900*15/100 =
            // 2985 and the author gets 16915.
            var p = (int)slider.Value;
            value.Text = $"{p} %";
            const long demo = 19900; // стоимость «за пример»: 199,00 ₽
            var fee = demo * p / 100;
            example.Text = I18n.T("v14.fee.example",
                ("price", Market.Money(demo)), ("you", Market.Money(fee)),
                ("author", Market.Money(demo - fee)));
        }
        slider.ValueChanged += (_, _) => UpdateExample();
        // Fills the text once so it is not blank before the first slider move.
        UpdateExample();

        // Fire-and-forget. The slider value is cut to int before it is sent.
        var save = UiHelpers.Button(I18n.T("v14.fee.save"), () => _ = Save((int)slider.Value),
            variant: "primary", icon: "M20 6L9 17l-5-5");
        save.IsEnabled = !_busy;

        var rateCard = UiHelpers.Card(UiHelpers.Col(12,
            UiHelpers.Text(I18n.T("v14.fee.set"), "h3"),
            UiHelpers.Text(I18n.T("v14.fee.set.text"), "small muted", wrap: true),
            UiHelpers.Row(18, slider, value, save),
            example), padding: 22);

        // ---- вывод с аккаунта: те же деньги, общий кошелёк -----------------
        var take = UiHelpers.Button(I18n.T("v14.fee.claim", ("sum", Market.Money(sum.Pending))),
            () => _ = Claim(), variant: "primary",
            icon: "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3");
        // A claim only makes sense with something pending and no request running.
        take.IsEnabled = sum.Pending > 0 && !_busy;

        var walletCard = UiHelpers.Card(UiHelpers.Col(12,
            UiHelpers.Text(I18n.T("v14.fee.wallet"), "h3"),
            UiHelpers.Text(I18n.T("v14.fee.wallet.text"), "small muted", wrap: true),
            UiHelpers.Row(10, take, UiHelpers.Button(I18n.T("v93.mk.tab.wallet"),
                // хозяин уже на этом экране: уводим его на кошелёк
                () => MainWindow.Current?.Navigate(() => new AccountPage("wallet")),
                variant: "ghost",
                icon: "M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0"))), padding: 22);

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 18 };
        top.Children.Add(rateCard);
        Grid.SetColumn(walletCard, 1);
        top.Children.Add(walletCard);
        col.Children.Add(top);

        // _note stays on this instance, so it shows on every later render until another action
        // replaces it.
        if (_note != null)
            col.Children.Add(UiHelpers.Text(_note, "small muted", wrap: true));

        // ---- таблица продаж -------------------------------------------------
        var table = UiHelpers.Col();
        table.Children.Add(TableRow(I18n.T("v14.fee.col.date"), I18n.T("v14.fee.col.item"),
            I18n.T("v14.fee.col.price"), I18n.T("v14.fee.col.fee"), I18n.T("v14.fee.col.state"),
            head: true));
        // Only the summary's Recent list is shown. A sale without a Created time shows a dash in
        // the date column.
        foreach (var s in sum.Recent)
        {
            var date = s.Created?.ToLocalTime().ToString("d MMM, HH:mm", I18n.Culture) ?? "—";
            table.Children.Add(TableRow(date, s.Title,
                Market.Money(s.Price), Market.Money(s.Fee),
                s.Taken ? I18n.T("v14.fee.taken") : I18n.T("v14.fee.waiting"),
                taken: s.Taken));
        }
        // Keeps the table from showing a bare header when there are no sales.
        if (sum.Recent.Count == 0)
            table.Children.Add(new Border { Padding = new Thickness(0, 12), Child = UiHelpers.Text(I18n.T("v14.fee.none"), "small muted", wrap: true) });

        col.Children.Add(UiHelpers.Card(UiHelpers.Col(10,
            UiHelpers.Text(I18n.T("v14.fee.sales"), "h3"), table), padding: 22));

        // ---- как это выплачивается -----------------------------------------
        col.Children.Add(UiHelpers.Card(UiHelpers.Row(16,
            UiHelpers.Icon("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z", 22, UiHelpers.Res("Muted")),
            UiHelpers.Col(4,
                UiHelpers.Text(I18n.T("v14.fee.pay"), "h3"),
                UiHelpers.Text(I18n.T("v14.fee.pay.text"), "small muted", wrap: true))), padding: 22));


        Content = col;
    }

    /// <summary>
    /// The first posted Render disables the buttons. The note is set on success and on failure
    /// alike. The second Render shows it and enables the buttons again.
    /// </summary>
    async Task Save(int percent)
    {
        _busy = true;
        Dispatcher.UIThread.Post(Render);
        try
        {
            await Commission.SetPercent(percent);
            _note = I18n.T("v14.fee.saved", ("n", percent));
        }
        catch (Exception ex) { _note = Market.Explain(ex); }
        _busy = false;
        Dispatcher.UIThread.Post(Render);
    }

    async Task Claim()
    {
        // Nothing loaded means nothing to claim, so the call returns without touching _busy.
        if (_sales == null) return;
        _busy = true;
        Dispatcher.UIThread.Post(Render);
        try
        {
            // Returns how many sales were claimed and their total. The list is then fetched again
            // so pending amounts and Taken states show the claim, and the wallet cache is dropped
            // so it rebuilds with the new money.
            var (count, sum) = await Commission.Claim(_sales);
            _note = I18n.T("v14.fee.claimed", ("n", count), ("sum", Market.Money(sum)));
            _sales = await Commission.AllSales();
            // Вывод зачислился на этот же кошелёк: пересоберём его заново.
            WalletPanel.Reset();
        }
        catch (Exception ex) { _note = Market.Explain(ex); }
        _busy = false;
        Dispatcher.UIThread.Post(Render);
    }

    // ========================================================================
    // ---- строительные блоки --------------------------------------------------
    // ========================================================================

    /// <summary>Плитка-число сверху: подпись заглавными, значение, пояснение.</summary>
    static Control Stat(string label, string value, string sub)
    {
        // The right margin spaces the tiles apart in the four-column grid.
        var box = new Border { Classes = { "card" }, Padding = new Thickness(18, 16), Margin = new Thickness(0, 0, 14, 0) };
        box.Child = UiHelpers.Col(4,
            new TextBlock { Text = label.ToUpper(I18n.Culture), FontSize = 10, LetterSpacing = 1,
                FontWeight = FontWeight.SemiBold, Foreground = UiHelpers.Res("Faint") },
            new TextBlock { Text = value, FontSize = 24, FontWeight = FontWeight.SemiBold,
                Foreground = UiHelpers.Res("Text"), TextTrimming = TextTrimming.CharacterEllipsis },
            UiHelpers.Text(sub, "tiny muted", wrap: true));
        return box;
    }

    /// <summary>Строка таблицы продаж; <paramref name="head"/> — заголовок сверху.</summary>
    static Control TableRow(string date, string item, string price, string fee, string state,
        bool head = false, bool taken = false)
    {
        // Fixed widths for date, price, fee and state. The item title takes the rest and is
        // trimmed with an ellipsis.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*,110,110,120") };
        string[] cells = [date, item, price, fee, state];
        for (var i = 0; i < cells.Length; i++)
        {
            // Header cells are uppercase, small and faint. In body rows the fee (column 3) is
            // semi-bold, the date is muted, and the state is muted once taken and "Good" while
            // waiting. Price and fee are right-aligned with a small right gap, and the state gets
            // an 18 left margin.
            var text = new TextBlock
            {
                Text = head ? cells[i].ToUpper(I18n.Culture) : cells[i],
                FontSize = head ? 10 : 13,
                LetterSpacing = head ? 1 : 0,
                FontWeight = head ? FontWeight.SemiBold : i == 3 ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = head ? UiHelpers.Res("Faint")
                    : i == 4 ? (taken ? UiHelpers.Res("Muted") : UiHelpers.Res("Good"))
                    : i == 0 ? UiHelpers.Res("Muted") : UiHelpers.Res("Text"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = i >= 2 && i <= 3 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(i >= 2 && i <= 3 ? 0 : i == 4 ? 18 : 0, 0, i >= 2 && i <= 3 ? 6 : 0, 0),
            };
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        // The 1-pixel bottom border draws the separator line between rows.
        return new Border
        {
            Padding = new Thickness(0, 9),
            BorderBrush = UiHelpers.Res("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
        };
    }
}
