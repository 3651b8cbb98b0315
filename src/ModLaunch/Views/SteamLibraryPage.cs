/*
 * Shows the signed-in Steam library as a searchable, filterable list on the left and a detail page
 * for one game on the right. Build creates both panes fresh, then RenderList and RenderDetail fill
 * them from SteamAccount data; searching redraws only the list, while a click on a row redraws
 * only the detail. The chosen filter and selected app id are kept in Settings, so they survive a
 * restart. The page rebuilds itself when SteamAccount reports a change, but only while it is in
 * the visual tree and is the current page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using ModLaunch.Core;
using ModLaunch.Games;
namespace ModLaunch.Views;
// Steam library pane.
// A sidebar of your library, filterable and searchable, and to the right a page which is this
// game's home in miniature: launch, play time, size, pages - and either how to get it running or
// which mods you have for it.
public sealed class SteamLibraryPage : Page
{
	public SteamLibraryPage(int appId = 0)
	{
		// An app id passed in replaces the saved selection, while zero or a negative id keeps it.
		if (appId > 0) _selected = appId;
		// The page subscribes only while it is attached and unsubscribes on detach, so a page that
		// has left the window stops reacting to account changes.
		AttachedToVisualTree += (_, _) => SteamAccount.Changed += OnSteamChanged;
		DetachedFromVisualTree += (_, _) => SteamAccount.Changed -= OnSteamChanged;
	}
	public override string Title { get => I18n.T("v14.steam.title"); }
	public override string SearchHint { get => I18n.T("v14.steam.search"); }
	private string _query = "";
	/// <summary>
	/// A saved filter other than the two known values, including a missing one, falls back to
	/// "all".
	/// </summary>
	private string _filter = JsonExt.Str(Settings.Data, "steamLibFilter") is var f && (f == "installed" || f == "notInstalled") ? f : "all";
	private int _selected = (int)JsonExt.Long(Settings.Data, "steamLibSel");
	private ScrollViewer _list = new();
	private ContentControl _detail = new();
	/// <summary>
	/// Only the list is redrawn here, so the selected game's detail stays as it is.
	/// </summary>
	public override void Search(string text) { _query = text.Trim(); RenderList(); }

	private IEnumerable<SteamGame> Visible()
	{
		IEnumerable<SteamGame> all = SteamAccount.All;
		if (_filter == "installed") all = all.Where(g => g.IsInstalled);
		else if (_filter == "notInstalled") all = all.Where(g => !g.IsInstalled);
		// The query matches a name case-insensitively or an app id exactly, so typing "440" finds
		// app 440 and also any name containing "440".
		if (_query != "") all = all.Where(g => g.Name.Contains(_query, StringComparison.CurrentCultureIgnoreCase) || g.AppId.ToString() == _query);
		return all;
	}

	/// <summary>
	/// Rebuilds the whole page, and chip clicks call it again.
	/// </summary>
	public override void Build()
	{
		var games = SteamAccount.All;
		if (games.Count == 0)
		{
			var card = UiHelpers.Card(UiHelpers.Col(10,
				UiHelpers.Text(I18n.T("v14.steam.none"), "h2"),
				UiHelpers.Text(I18n.T("v14.steam.none.text"), "muted", wrap: true),
				UiHelpers.Row(8, UiHelpers.Button(I18n.T("v14.steam.store"),
					() => MainWindow.Current?.Navigate(() => new SteamGamesPage()), "primary",
					"M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M2 12h20 M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z"))), 28);
			card.Margin = new(34, 28); card.MaxWidth = 720; card.HorizontalAlignment = HorizontalAlignment.Left; card.VerticalAlignment = VerticalAlignment.Top;
			Content = card;
			return;
		}
		// A saved selection that is no longer in the library falls back to the first game.
		if (SteamAccount.ById(_selected) is null) _selected = games[0].AppId;
		// New controls are made on each build so that RenderList and RenderDetail write into the
		// ones now on screen.
		_list = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		_detail = new();
		var search = new TextBox { Watermark = I18n.T("v14.steam.filter"), Text = _query, Classes = { "search" } };
		search.TextChanged += (_, _) => { _query = search.Text?.Trim() ?? ""; RenderList(); };
		var chips = new WrapPanel();
		foreach (var f in new[] { "all", "installed", "notInstalled" })
		{
			// Chip counts come from the whole library, so they ignore the search text.
			int n = f switch { "installed" => games.Count(g => g.IsInstalled), "notInstalled" => games.Count(g => !g.IsInstalled), _ => games.Count };
			chips.Children.Add(UiHelpers.Button($"{I18n.T("v14.steam.f." + f)} {n.ToString("N0", I18n.Culture)}",
				() => { _filter = f; Settings.Data["steamLibFilter"] = f; Settings.Save(); Build(); }, f == _filter ? "chip active" : "chip", null));
			chips.Children[^1].Margin = new(0, 0, 4, 4);
		}
		// Integer division drops partial hours, so 119 total minutes shows as 1 hour.
		long hours = games.Sum(g => g.Minutes) / 60;
		var head = UiHelpers.Col(10,
			UiHelpers.Row(10, UiHelpers.Icon("M4 4h4v16H4z M10 4h4v16h-4z M16.5 5.5l3.5 1-3.5 13.5-3.5-1z", 16, UiHelpers.Res("Muted")),
				UiHelpers.Text(I18n.T("v14.steam.title"), "h3")),
			UiHelpers.Text(I18n.T("v14.steam.total", ("n", games.Count.ToString("N0", I18n.Culture)), ("h", hours.ToString("N0", I18n.Culture))), "tiny muted"),
			search, chips);
		head.Margin = new(16, 18, 16, 10);
		var dock = new DockPanel();
		DockPanel.SetDock(head, Dock.Top); dock.Children.Add(head);
		// The current search text is carried over to the store page.
		var store = UiHelpers.Button(I18n.T("v14.steam.store"), () => MainWindow.Current?.Navigate(() => new SteamGamesPage(_query)), "ghost",
			"M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M2 12h20 M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z");
		store.HorizontalAlignment = HorizontalAlignment.Stretch; store.Margin = new(10, 6, 10, 12);
		DockPanel.SetDock(store, Dock.Bottom); dock.Children.Add(store);
		// Added last, the list fills the space the DockPanel leaves between the header and the
		// store button.
		dock.Children.Add(_list);
		var side = new Border { Width = 300, BorderBrush = UiHelpers.Res("Line"), BorderThickness = new(0, 0, 1, 0), Background = UiHelpers.Res("Layer"), Child = dock };
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") }; grid.Children.Add(side);
		var d = new ScrollViewer { Content = _detail, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		Grid.SetColumn(d, 1); grid.Children.Add(d);
		Content = grid;
		RenderList(); RenderDetail();
	}

	private void RenderList()
	{
		var panel = new StackPanel { Spacing = 1, Margin = new(8, 0, 8, 8) };
		var shown = Visible().ToList();
		// Anything played in the last while floats to the top of its own group.
		long cutoff = DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeSeconds();
		// The recent group appears only when there is no search text. It takes at most 8 games
		// played in the last 14 days, in library order, and these games also appear again in the
		// full list below it.
		var recent = _query == "" ? shown.Where(g => g.LastPlayed >= cutoff).Take(8).ToList() : new List<SteamGame>();
		if (recent.Count > 0)
		{
			panel.Children.Add(Group(I18n.T("v14.steam.recent")));
			foreach (var g in recent) panel.Children.Add(Row(g));
		}
		panel.Children.Add(Group(I18n.T("v14.steam.allGames", ("n", shown.Count.ToString("N0", I18n.Culture)))));
		// Empty names are sorted under U+FFFF instead of as the empty string, which would put them
		// ahead of every named game.
		foreach (var g in shown.OrderBy(g => g.Name == "" ? "\uFFFF" : g.Name, StringComparer.CurrentCultureIgnoreCase)) panel.Children.Add(Row(g));
		// When nothing matches, the "all" heading still shows with a count of 0 and this note is
		// added below it.
		if (shown.Count == 0) panel.Children.Add(new Border { Padding = new(10, 8), Child = UiHelpers.Text(I18n.T("v14.steam.nothing"), "small muted", wrap: true) });
		_list.Content = panel;
	}

	private static Control Group(string text) => new TextBlock
	{
		Text = text.ToUpper(I18n.Culture), FontSize = 10, FontWeight = Avalonia.Media.FontWeight.SemiBold, LetterSpacing = 1, Foreground = UiHelpers.Res("Faint"), Margin = new(10, 12, 10, 6),
	};

	// One row: header thumbnail, name, an indicator if it's running. Single-click shows its page,
	// double-click launches it.
	private Control Row(SteamGame g)
	{
		var thumb = new Border { Width = 46, Height = 22, CornerRadius = new(3), ClipToBounds = true,
			Child = HomePage.WebArt(GameDef.SteamArt(g.AppId), null, g.Name, 120) };
		// Dimming the thumbnail, together with the muted name colour, marks games that are not
		// installed.
		if (!g.IsInstalled) thumb.Opacity = 0.55;
		var name = new TextBlock { Text = g.Name == "" ? $"Steam · {g.AppId}" : g.Name, FontSize = 13,
			TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
			Foreground = g.IsInstalled ? UiHelpers.Res("Text") : UiHelpers.Res("Muted") };
		var content = new DockPanel { LastChildFill = true };
		DockPanel.SetDock(thumb, Dock.Left); thumb.Margin = new(0, 0, 10, 0); content.Children.Add(thumb);
		// Only games that ModLaunch manages have an id, and unmanaged games ask the launcher about
		// an empty id.
		string? id = SteamLibrary.Managed(g.AppId)?.Def.Id;
		if (Features.Launcher.IsRunning(id ?? ""))
		{
			var dot = new Border { Width = 7, Height = 7, CornerRadius = new(4), Background = UiHelpers.Res("Good"), Margin = new(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
			DockPanel.SetDock(dot, Dock.Right); content.Children.Add(dot);
		}
		content.Children.Add(name);
		var b = new Button { Classes = { "ghost", "steam-row" }, Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new(8, 5) };
		if (g.AppId == _selected) { b.Classes.Add("active"); b.Background = UiHelpers.Res("Surface2"); }
		// The tag stores the app id so that the click handler can find this row again among its
		// siblings.
		b.Tag = g.AppId;
		// The rows stay (the second click of a double-click must land on this one); only the mark moves.
		b.Click += (_, _) =>
		{
			_selected = g.AppId; Settings.Data["steamLibSel"] = g.AppId; Settings.Save();
			foreach (var r in ((Panel)_list.Content!).Children.OfType<Button>())
			{
				// Tag holds a boxed int, so the check uses Equals and not reference equality.
				bool on = Equals(r.Tag, g.AppId);
				r.Classes.Set("active", on);
				// Clearing the local value returns unselected rows to their styled background.
				if (on) r.Background = UiHelpers.Res("Surface2"); else r.ClearValue(BackgroundProperty);
			}
			RenderDetail();
		};
		// The click handler has already selected the game by the time this runs, and nothing
		// happens for games that are not installed.
		b.DoubleTapped += (_, _) => { if (g.IsInstalled) SteamLibrary.Play(g.AppId); };
		ToolTip.SetTip(b, g.Name);
		return b;
	}

	private void RenderDetail()
	{
		var g = SteamAccount.ById(_selected);
		// A selection that has left the library clears the detail pane.
		if (g is null) { _detail.Content = null; return; }
		var managed = SteamLibrary.Managed(g.AppId);
		// A game directory entry is looked up only for games that are not managed: first by app
		// id, then by name if the name isn't empty.
		var known = managed is null ? (GameDirectory.BySteam(g.AppId) ?? (g.Name != "" ? GameDirectory.ByName(g.Name) : null)) : null;

		// The header image with the app's name laid over it; everything stacked underneath.
		var header = new Panel { Height = 320, ClipToBounds = true };
		header.Children.Add(HomePage.WebArt(SteamLibrary.Hero(g.AppId), GameDef.SteamArt(g.AppId), g.Name, 1600));
		// If the Layer resource is not a solid brush, the fade uses black.
		var bg = ((UiHelpers.Res("Layer") as Avalonia.Media.ISolidColorBrush)?.Color) ?? Avalonia.Media.Colors.Black;
		// The fade goes from transparent at 35% of the header height to the solid layer colour at
		// the bottom, which keeps the title readable over any art.
		header.Children.Add(new Border { Background = new Avalonia.Media.LinearGradientBrush
		{
			StartPoint = new(0, 0, Avalonia.RelativeUnit.Relative), EndPoint = new(0, 1, Avalonia.RelativeUnit.Relative),
			GradientStops = { new(Avalonia.Media.Color.FromArgb(0, bg.R, bg.G, bg.B), 0.35), new(bg, 1.0) },
		} });
		header.Children.Add(new Border
		{
			VerticalAlignment = VerticalAlignment.Bottom, Padding = new(34, 0, 34, 22),
			Child = new TextBlock { Text = g.Name == "" ? $"Steam · {g.AppId}" : g.Name, FontSize = 34, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = UiHelpers.Res("Text"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 900 }
		});

		// Installed games get a play button, and all others get an install button.
		var launch = g.IsInstalled
			? UiHelpers.Button(I18n.T("games.play"), () => SteamLibrary.Play(g.AppId), "primary big", "M6 3l14 9-14 9z")
			: UiHelpers.Button(I18n.T("v12w.steam.install"), () => SteamLibrary.Install(g.AppId), "primary big", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3");
		launch.MinWidth = 160;
		var a = new WrapPanel();
		a.Children.Add(launch);
		// A last-played value of zero means the game was never played.
		a.Children.Add(Fact(I18n.T("v14.steam.last"), g.LastPlayed > 0 ? When(g.LastPlayed) : I18n.T("v14.steam.never")));
		a.Children.Add(Fact(I18n.T("v14.steam.played"), Hours(g.Minutes)));
		if (g.Size > 0) a.Children.Add(Fact(I18n.T("v14.steam.size"), SizeText(g.Size)));
		var right = UiHelpers.Row(4, UiHelpers.Button("", () => SteamLibrary.StorePage(g.AppId), "icon ghost", "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6 M15 3h6v6 M10 14L21 3", I18n.T("v12w.steam.page")));
		// The folder button appears only while the install path still exists on disk.
		if (g.Installed is { } link && Directory.Exists(link.Path)) right.Children.Add(UiHelpers.Button("", () => UiHelpers.OpenUrl(link.Path), "icon ghost", "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z", I18n.T("v14.steam.folder")));
		right.VerticalAlignment = VerticalAlignment.Center; right.Margin = new(12, 0, 0, 0);
		a.Children.Add(right);

		var facts = new Border { Classes = { "card" }, Padding = new(18, 14), Child = a };

		// Below: the entry into the game itself.
		Control more;
		// There are three cases: managed games open their game page, games the directory knows
		// offer to add them with mods, and every other game gets text only with no action.
		if (managed is not null)
			more = Line("M12 2L2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5", I18n.T("v14.steam.inModLaunch"), I18n.T("v14.steam.inModLaunch.text"),
				UiHelpers.Button(I18n.T("v12w.steam.open"), () => MainWindow.Current?.Navigate(() => new GamePage(managed.Def.Id)), "", "M5 12h14 M12 5l7 7-7 7"));
		else if (known is not null)
		{
			// This joins the mod sites the directory lists for the game; with neither site, the
			// default text is used.
			var where = string.Join(" · ", new[] { known.Community is not null ? "Thunderstore" : null, known.NexusDomain is not null ? "Nexus Mods" : null }.OfType<string>());
			more = Line("M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
				I18n.T("v14.steam.hasMods"), where == "" ? I18n.T("v14.steam.hasMods.text") : where,
				UiHelpers.Button(I18n.T("v12w.steam.mods"), () => MainWindow.Current?.Navigate(() => new AddGamePage(g.Name)), "", "M12 5v14 M5 12h14"));
		}
		else
			more = Line("M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
				I18n.T("v14.steam.noMods"), I18n.T("v14.steam.noMods.text"), null);

		var body = UiHelpers.Col(16, facts, UiHelpers.Card(more, 18));
		// The negative top margin pulls the body up over the bottom of the header.
		body.Margin = new(34, -6, 34, 34); body.MaxWidth = 1100; body.HorizontalAlignment = HorizontalAlignment.Left;
		var page = new StackPanel(); page.Children.Add(header); page.Children.Add(body);
		_detail.Content = page;
	}

	private static Control Fact(string label, string value) => new Border
	{
		Margin = new(26, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
		Child = UiHelpers.Col(2, new TextBlock { Text = label.ToUpper(I18n.Culture), FontSize = 9.5, LetterSpacing = 1, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = UiHelpers.Res("Faint") },
			new TextBlock { Text = value, FontSize = 14, Foreground = UiHelpers.Res("Text") }),
	};
	private static Control Line(string icon, string title, string text, Control? action)
	{
		var row = new DockPanel();
		// The action is docked right before the text is added, so the text takes the remaining
		// width.
		if (action is not null) { action.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(action, Dock.Right); row.Children.Add(action); }
		row.Children.Add(UiHelpers.Row(14, UiHelpers.Icon(icon, 20, UiHelpers.Res("Muted")), UiHelpers.Col(3, UiHelpers.Text(title, "h3"), UiHelpers.Text(text, "small muted", wrap: true))));
		return row;
	}

	// Under an hour it's shown in minutes, under ten hours with one decimal, past that as a round
	// number of hours.
	private static string Hours(long minutes) => minutes <= 0 ? I18n.T("v14.steam.zero") : minutes < 60 ? I18n.T("v14.steam.min", ("n", minutes)) :
		I18n.T("v14.steam.h", ("n", (minutes / 60.0).ToString(minutes < 600 ? "0.#" : "N0", I18n.Culture)));

	private static string When(long unix)
	{
		var d = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
		// Days are counted between calendar dates, not 24-hour spans, so a game played at 23:00
		// the day before counts as yesterday.
		int days = (DateTime.Today - d.Date).Days;
		// Timestamps later than today also count as today.
		if (days <= 0) return I18n.T("v14.steam.today");
		if (days == 1) return I18n.T("v14.steam.yesterday");
		// The year is left out for dates in the current year.
		return d.ToString(d.Year == DateTime.Today.Year ? "d MMMM" : "d MMMM yyyy", I18n.Culture);
	}
	/// <summary>
	/// Sizes under 1 GiB are formatted by GamePage.Size. Larger sizes are shown in GiB with one
	/// decimal, so 1610612736 bytes shows as "1.5".
	/// </summary>
	private static string SizeText(long bytes) => bytes < 1L << 30 ? GamePage.Size(bytes) : I18n.T("v12w.size.gb", ("n", (bytes / (double)(1L << 30)).ToString("0.#", I18n.Culture)));
	/// <summary>
	/// Posting moves the rebuild onto the UI thread, and it runs only if this page is still the one
	/// shown.
	/// </summary>
	private void OnSteamChanged() { Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (MainWindow.Current?.CurrentPage == this) Build(); }); }
}
