/*
 * Builds the three-step dialog for creating or editing a marketplace listing, with a storefront
 * card preview beside the form. Show keeps shared state in captured locals (kind, license, file,
 * chosen tags, step), and each edit calls UpdatePreview, which redraws the card from Draft() after
 * a short delay. The Next button checks the current step with Issues, then either moves on with Go
 * or, on the last step, calls Send. Send runs a moderation check on any chosen file, then
 * Market.Save with a progress bar. CreateTextBox and CreateLabeledField build the inputs and their
 * labelled wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Social;

namespace ModLaunch.Views
{
	/// <summary>The creator's workshop for working on a listing — draft or live. Three steps (the idea → package it → price & release), guided by a
	/// storefront preview that updates as you type.</summary>
	public static class ListingWizard
	{
		/// <summary>Launch straight onto a given step. Read once, when the wizard opens; a run without it starts on step one.</summary>
		internal static int ShotStep = -1;

		/// <summary>
		/// Font fallback list used only by CreateTextBox when mono is true.
		/// </summary>
		static readonly FontFamily Mono = new("Cascadia Mono, Consolas, JetBrains Mono, DejaVu Sans Mono, monospace");


		/// <summary>
		/// A null l means a new listing. done runs only after a successful save. presetFile is used
		/// only if it exists on disk. presetKind sets the starting kind only when l is null.
		/// </summary>
		public static void Show(Listing? l, Action? done = null, string? presetFile = null, string? presetKind = null)
		{
			var w = MainWindow.Current;
			if (w == null)
				return;
			// Without a session the user is sent to the account page, unless Program.Screenshot is
			// set, and no dialog opens.
			if (!Account.SignedIn && !Program.Screenshot)
			{
				w.Navigate(() => new AccountPage("profile"));
				return;
			}

			var title = CreateTextBox(l?.Title ?? "", I18n.T("mk.f.title"), false, 60);
			// The title can be edited only while creating; an existing listing keeps its title.
			title.IsEnabled = l == null;
			var summary = CreateTextBox(l?.Summary ?? "", I18n.T("mk.f.summary"), false, 200);
			var description = CreateTextBox(l?.Description ?? "", I18n.T("mk.f.description"), true, 5000);
			var preview = CreateTextBox(l?.Preview ?? "", I18n.T("mk.f.preview.hint"), true, 4000, true);
			var images = CreateTextBox(string.Join("\n", l?.Images ?? new List<string>()), I18n.T("hub.f.images"), true, 2400);
			images.MinHeight = 64;
			var version = CreateTextBox(l?.Version ?? "1.0.0", "1.0.0", false, 20);
			version.Width = 120;
			// l.Price is divided by 100 for display with invariant culture, so 499 shows as "4.99"
			// and 500 as "5" because "0.##" drops trailing zeros.
			var price = CreateTextBox(l != null ? ((decimal)l.Price / 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "0",
				"0", false, 12);
			price.Width = 140;
			// Index 0 is the empty id, matching the "any game" entry the combo box puts first, so
			// SelectedIndex maps straight into gameIds.
			var gameIds = new List<string> { "" }; gameIds.AddRange(Core.AppState.Games.Select(g => g.Def.Id));
			var game = new ComboBox { ItemsSource = new[] { I18n.T("mk.anyGame") }.Concat(Core.AppState.Games.Select(g => g.Def.Name)).ToList(),
				SelectedIndex = Math.Max(0, gameIds.IndexOf(l?.Game ?? "")), MinWidth = 260 };
			// Only an existing listing that is not Active starts with the hidden box ticked.
			var hidden = new CheckBox { Content = I18n.T("mk.f.hidden"), IsChecked = l != null && !l.Active };
			var kind = l?.Kind ?? presetKind ?? "model";
			var license = l?.License ?? "personal";
			string? file = null;
			// Tags already on the listing start selected; the chip handler keeps the set at six or
			// fewer.
			var chosen = new HashSet<string>(l?.Tags ?? new List<string>());
			var previewHost = new Border { Width = 268 };
			// Set while a preview redraw is scheduled, so UpdatePreview can drop the calls that
			// follow.
			bool pending = false;
			// What this wizard has chosen so far, as a listing the preview card is drawn from.
			Listing Draft() => new(l?.Id ?? "draft", Account.Uid ?? "", Account.Get().Name ?? "ModLaunch",
				string.IsNullOrWhiteSpace(title.Text) ? I18n.T("lw.untitled") : title.Text.Trim(), summary.Text ?? "", description.Text ?? "",
				kind, gameIds[Math.Max(0, game.SelectedIndex)], Market.ParseMoney(price.Text) ?? 0, license, version.Text ?? "1.0.0",
				preview.Text ?? "", chosen.ToList(),
				(images.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.Where(u => Ads.HttpsUrl(u) != null).Take(6).ToList(),
				l?.Size ?? 0, "", 1, "", hidden.IsChecked == true ? "hidden" : "active", l?.Sales ?? 0, l?.Created, DateTime.UtcNow);
			// Merges bursts of edits: the first call schedules one redraw 180 ms later, and calls
			// made meanwhile return at once. Draft() reads the controls when the timer fires, so
			// the card shows the latest state. If the card cannot be built, the exception is
			// swallowed and the previous card stays.
			void UpdatePreview()
			{
				if (pending)
					return;
				pending = true;
				DispatcherTimer.RunOnce(() =>
				{
					pending = false;
					try
					{
						var card = MarketTiles.Card(Draft(), 268);
						// The preview card ignores pointer input, so clicking it does nothing
						// inside the dialog.
						card.IsHitTestVisible = false;
						previewHost.Child = card;
					}
					catch { }
				}, TimeSpan.FromMilliseconds(180));
			}

			// Shows the existing file's name and size, or the "no file" text when the listing has
			// none.
			var fileName = new TextBlock { Text = string.IsNullOrEmpty(l?.FileName) ? I18n.T("mk.f.noFile") : l.FileName + " · " + GamePage.Size(l.Size), FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

			// Records the path and shows its name and size. A file over Market.MaxFile is only
			// coloured with the "Bad" brush here; Issues is what stops the user going on.
			void PickFile(string f)
			{
				file = f;
				var n = new System.IO.FileInfo(f).Length;
				fileName.Text = System.IO.Path.GetFileName(f) + " · " + GamePage.Size(n);
				fileName.Foreground = n > Market.MaxFile ? UiHelpers.Res("Bad") : UiHelpers.Res("Text");
			}

			// Async void because it runs as a button action; a null result means the picker was
			// cancelled and nothing changes.
			async void Pick()
			{
				var f = await Pickers.AnyFile(w, I18n.T("mk.f.pick"));
				if (f != null)
					PickFile(f);
			}

			void Drop(object? _, DragEventArgs e)
			{
				// Takes the first dropped item that has a local path and still exists; the other
				// items are ignored.
				var p = e.DataTransfer.TryGetFiles()?.Select(x => x.TryGetLocalPath()).FirstOrDefault(p => p != null && System.IO.File.Exists(p));
				if (p != null)
					PickFile(p);
			}

			var net = new TextBlock { FontFamily = Tags2.Display, FontSize = 24, FontWeight = FontWeight.Bold, Foreground = UiHelpers.Res("Good")};
			var netText = UiHelpers.Text("", "small muted", wrap: true);
			// Sets the quote from the price text. An unparseable price shows "—", zero shows the
			// free label, and any other amount shows the value minus Market.Fee, with the fee
			// percentage and fee amount in the note.
			void UpdateNet()
			{
				var v = Market.ParseMoney(price.Text);
				if (v == null)
				{
					net.Text = "—";
					netText.Text = I18n.T("mk.f.price.bad");
				}
				else if (v == 0)
				{
					net.Text = I18n.T("mk.free");
					netText.Text = I18n.T("mk.f.price.free");
				}
				else
				{
					net.Text = Market.Money((long)v - Market.Fee((long)v));
					netText.Text = I18n.T("lw.net", ("fee", Market.FeePercent), ("feeSum", Market.Money(Market.Fee((long)v))));
				}
			}
			price.TextChanged += (_, _) => { UpdateNet(); UpdatePreview(); };
			// Called once up front so the quote matches the starting price before any edit.
			UpdateNet();

			var quick = UiHelpers.Row(6);
			foreach (var v in new[] { 0, 99, 199, 499, 999 })
			{
				// Each chip writes its number, formatted with I18n.Culture, into the price box;
				// the TextChanged handler then updates the quote and preview.
				var b = UiHelpers.Button(v == 0 ? I18n.T("mk.free") : $"{v} {Market.Currency}", () => price.Text = v.ToString(I18n.Culture), "chip");
				b.Padding = new Thickness(10, 4);
				quick.Children.Add(b);
			}

			// Five columns, one button per entry in Market.Kinds.
			var kindGrid = new UniformGrid { Columns = 5 };
			var kindButtons = new List<(string Id, Button B)>();
			foreach (var k in Market.Kinds)
			{
				var wrap = UiHelpers.Col(6, UiHelpers.Icon(MarketViews.KindIcon(k), 22, UiHelpers.Res("Brand2")),
					new TextBlock { Text = I18n.T("mk.kind." + k), FontWeight = FontWeight.SemiBold, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
				var b = new Button { Classes = { "lw-kind" }, Content = wrap, Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(6, 12) };
				foreach (var p in wrap.Children) p.HorizontalAlignment = HorizontalAlignment.Center;
				ToolTip.SetTip(b, I18n.T("lw.kind." + k));
				// Re-marks every kind button on each click, so only the button matching the new
				// kind keeps the "active" class.
				b.Click += (_, _) => { kind = k; foreach (var (i, q) in kindButtons) q.Classes.Set("active", i == kind); UpdatePreview(); };
				b.Classes.Set("active", k == kind);
				kindButtons.Add((k, b));
				kindGrid.Children.Add(b);
			}

			var ideaStep = UiHelpers.Col(14,
				CreateLabeledField(I18n.T("mk.f.title"), title, l == null ? I18n.T("lw.title.hint") : null),
				CreateLabeledField(I18n.T("mk.f.kind"), kindGrid, null),
				CreateLabeledField(I18n.T("mk.f.game"), game),
				CreateLabeledField(I18n.T("mk.f.summary"), summary, I18n.T("lw.summary.hint")));
			// Preselects a preset file. For a new listing from a .modx file, the title is filled
			// with the parsed document's Name.
			if (presetFile != null && System.IO.File.Exists(presetFile))
			{
				PickFile(presetFile);
				if (l == null && presetFile.EndsWith(".modx", StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						title.Text = ModScriptX.ModxDoc.Parse(System.IO.File.ReadAllText(presetFile)).Name;
					}
					catch (System.IO.IOException) { }
				}
			}
			var pick = UiHelpers.Button(I18n.T("mk.f.pick"), Pick, icon: "M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z M14 2v6h6 M12 18v-6 M9 15h6");
			var dropzone = new Border { Classes = { "lw-drop" }, Padding = new Thickness(16, 14), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1.5), BorderBrush = UiHelpers.Res("Line"), Background = UiHelpers.Res("Surface2"),
				Child = UiHelpers.Row(12, UiHelpers.Icon("M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12", 22, UiHelpers.Res("Brand2")),
					UiHelpers.Col(2, fileName, UiHelpers.Text(I18n.T("lw.file.hint", ("max", GamePage.Size(Market.MaxFile))), "small muted")), pick) };
			// Drops onto the zone go to Drop, which hands the first existing file to PickFile.
			DragDrop.SetAllowDrop(dropzone, true);
			dropzone.AddHandler(DragDrop.DropEvent, Drop);

			var tagWrap = new WrapPanel();
			foreach (var t in Hub.Tags)
			{
				// The button's own action does nothing; the Click handler below does the toggling.
				var chip = UiHelpers.Button("#" + I18n.T("hub.tag." + t), () => { }, "chip");
				chip.Margin = new Thickness(0, 0, 6, 6);
				chip.Padding = new Thickness(10, 4);
				chip.FontSize = 12;
				chip.Classes.Set("active", chosen.Contains(t));
				// Remove returns true if the tag was chosen. Otherwise the tag is added only while
				// fewer than six are chosen, so a seventh click leaves that chip inactive.
				chip.Click += (_, _) => { if (!chosen.Remove(t) && chosen.Count < 6) chosen.Add(t); chip.Classes.Set("active", chosen.Contains(t)); UpdatePreview(); };
				tagWrap.Children.Add(chip);
			}

			var packageStep = UiHelpers.Col(14,
				CreateLabeledField(I18n.T("mk.f.file"), dropzone),
				CreateLabeledField(I18n.T("mk.f.description"), description),
				CreateLabeledField(I18n.T("hub.f.images"), images, I18n.T("lw.images.hint")),
				CreateLabeledField(I18n.T("hub.f.tags"), tagWrap),
				CreateLabeledField(I18n.T("mk.f.preview"), preview, I18n.T("v11.lw.preview.sealed")));

			// Same pattern as the kind buttons: one active button that follows the license
			// variable.
			var licenseButtons = new List<(string Id, Button B)>();
			var licenses = UiHelpers.Col(6);
			foreach (var k in Market.Licenses)
			{
				var inner = UiHelpers.Col(1, new TextBlock { Text = I18n.T("mk.license." + k), FontWeight = FontWeight.SemiBold }, UiHelpers.Text(I18n.T("lw.license." + k), "small muted", wrap: true));
				var b = new Button { Classes = { "lw-kind" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 9), Content = inner };
				b.Click += (_, _) => { license = k; foreach (var (i, q) in licenseButtons) q.Classes.Set("active", i == license); UpdatePreview(); };
				b.Classes.Set("active", k == license);
				licenseButtons.Add((k, b));
				licenses.Children.Add(b);
			}
			var quote = new Border { Classes = { "card" }, Padding = new Thickness(16, 12), Child = UiHelpers.Col(4, UiHelpers.Text(I18n.T("lw.youGet"), "small muted"), net, netText) };
			var releaseStep = UiHelpers.Col(14,
				CreateLabeledField(I18n.T("mk.f.price", ("cur", Market.Currency)), UiHelpers.Col(8, UiHelpers.Row(10, price, UiHelpers.Text(Market.Currency, "muted")), quick)),
				quote,
				CreateLabeledField(I18n.T("mk.f.license"), licenses),
				CreateLabeledField(I18n.T("hub.f.version"), version, I18n.T("lw.version.hint")),
				hidden);

			// ---- three steps, live preview ----------------------------------------------------
			foreach (var c in new Control?[] { title, summary, description, images, version, preview })
				if (c is TextBox t) t.TextChanged += (_, _) => UpdatePreview();
			// The game and hidden controls refresh the preview like the text boxes do.
			game.SelectionChanged += (_, _) => UpdatePreview();
			hidden.IsCheckedChanged += (_, _) => UpdatePreview();

			var stepsHost = new ContentControl();
			var problems = UiHelpers.Col(4);
			var dots = UiHelpers.Row(8);
			var back = UiHelpers.Button(I18n.T("lw.back"), () => { }, icon: "M19 12H5 M12 19l-7-7 7-7");
			var nextButton = UiHelpers.Button(I18n.T("lw.next"), () => { }, "primary", "M5 12h14 M12 5l7 7-7 7");
			var bar = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false, Height = 4, MinHeight = 4 };
			// ShotStep picks the opening step, limited to 0–2; when it is unset, the wizard starts
			// on step 0.
			var step = Math.Clamp(ShotStep >= 0 ? ShotStep : 0, 0, 2);

			var steps = new Control[] { ideaStep, packageStep, releaseStep };
			var stepKeys = new[] { "lw.s1", "lw.s2", "lw.s3" };

			// Checks are cumulative: step s reports problems for every step up to s, so the last
			// step checks the title and file again. An existing listing may keep its current file,
			// so a missing file is reported only for new listings.
			List<string> Issues(int s)
			{
				var missing = new List<string>();
				if (s >= 0 && string.IsNullOrWhiteSpace(title.Text))
					missing.Add(I18n.T("lw.miss.title"));
				if (s >= 1 && l == null && file == null)
					missing.Add(I18n.T("lw.miss.file"));
				if (s >= 1 && file != null && new System.IO.FileInfo(file).Length > Market.MaxFile)
					missing.Add(I18n.T("lw.miss.big", ("max", GamePage.Size(Market.MaxFile))));
				if (s >= 2 && Market.ParseMoney(price.Text) == null)
					missing.Add(I18n.T("mk.f.price.bad"));
				// The version must be three dot-separated digit groups: "1.0.0" and "2.10.3" pass,
				// "1.0" and "v1.0.0" do not.
				if (s >= 2 && !System.Text.RegularExpressions.Regex.IsMatch((version.Text ?? "").Trim(), @"^\d+\.\d+\.\d+$"))
					missing.Add(I18n.T("lw.miss.version"));
				return missing;
			}

			// Shows step s in a new ScrollViewer and rebuilds the dot strip, labels, Back
			// visibility and Next caption.
			void Go(int s)
			{
				step = s;
				// A control can have only one parent, and step panels are reused, so the old
				// viewer must release its panel before that panel is shown again.
				if (stepsHost.Content is ScrollViewer was) was.Content = null; // let go of its step, which may come back
				stepsHost.Content = new ScrollViewer { Content = steps[s], Height = 440, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 12, 0) };
				dots.Children.Clear();
				for (int i = 0; i < 3; i++)
				{
					// Steps before s get a check mark; the current step and later ones get their
					// number.
					var done = i < s;
					var dot = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = i <= s ? UiHelpers.Res("Brand") : UiHelpers.Res("Surface3"), Child = done ? UiHelpers.Icon("M20 6L9 17l-5-5", 13, UiHelpers.Res("OnBrand")) : new TextBlock { Text = (i + 1).ToString(), FontWeight = FontWeight.Bold, FontSize = 12, Foreground = i <= s ? UiHelpers.Res("OnBrand") : UiHelpers.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
					var label = new TextBlock { Text = I18n.T(stepKeys[i]), FontWeight = i == s ? FontWeight.Bold : FontWeight.Normal, Foreground = i == s ? UiHelpers.Res("Text") : UiHelpers.Res("Muted"), VerticalAlignment = VerticalAlignment.Center };
					var item = UiHelpers.Row(8, dot, label);
					int target = i;
					if (i < s) // Only earlier steps are clickable, so someone who's gone forwards can only return to work they've already done.
					{
						item.Cursor = new Cursor(StandardCursorType.Hand);
						item.PointerReleased += (_, _) => Go(target);
					}
					dots.Children.Add(item);
					// Connector lines go only between the three dots, so there are two.
					if (i < 2)
						dots.Children.Add(new Border { Width = 28, Height = 2, Background = i < s ? UiHelpers.Res("Brand") : UiHelpers.Res("Line"), VerticalAlignment = VerticalAlignment.Center });
				}
				back.IsVisible = s > 0;
				// The last step's button reads "publish" for a new listing and "save" for an
				// existing one.
				nextButton.Content = UiHelpers.Row(8, UiHelpers.Icon(s == 2 ? "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12" : "M5 12h14 M12 5l7 7-7 7", 15), new TextBlock { Text = s < 2 ? I18n.T("lw.next") : l == null ? I18n.T("mk.f.publish") : I18n.T("common.save"), VerticalAlignment = VerticalAlignment.Center });
				// Warnings from the step being left are cleared.
				problems.Children.Clear();
				Animate.From(stepsHost, "translateX(12px)", easing: new Avalonia.Animation.Easings.CubicEaseOut());
			}

			// Builds a ListingDraft from the controls, screens any chosen file, then saves. The
			// dialog closes only on success.
			async Task Send()
			{
				// Both buttons stay disabled while the send runs, so Next cannot start a second
				// send.
				nextButton.IsEnabled = back.IsEnabled = false;
				try
				{
					// Issues(2) has already rejected an unparseable price in the same click, so
					// ParseMoney returns a value here.
					var d = new ListingDraft
					{
						Title = title.Text ?? "", Summary = summary.Text ?? "", Description = description.Text ?? "",
						Kind = kind, License = license, Game = gameIds[Math.Max(0, game.SelectedIndex)],
						Price = Market.ParseMoney(price.Text)!.Value, Version = (version.Text ?? "").Trim(),
						Preview = preview.Text ?? "", Tags = chosen.ToList(), Hidden = hidden.IsChecked == true, File = file,
						Images = (images.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
							.Where(u => Ads.HttpsUrl(u) != null).Take(6).ToList()
					};
					if (file != null)
					{
						var name = System.IO.Path.GetFileName(file);
						// The whole file is read into memory for the check, and the verdict is
						// recorded with Moderation.Note before it is acted on.
						var v = Moderation.Check(name, await System.IO.File.ReadAllBytesAsync(file));
						Moderation.Note("lw_" + System.IO.Path.GetFileName(file), d.Title, v, "publish");
						// A failing verdict is shown in place of the step warnings, the buttons
						// are re-enabled, and nothing is saved.
						if (!v.Ok)
						{
							problems.Children.Clear();
							problems.Children.Add(CreatorPage.VerdictView(v));
							(nextButton.IsEnabled, back.IsEnabled) = (true, true);
							return;
						}
						// For sealed kind and license pairs, the preview text becomes the shield
						// mark followed by the verdict's Changes.
						if (Moderation.Sealed(d.Kind, d.License))
							d.Preview = "🛡 " + v.Changes;
					}
					else if (Moderation.Sealed(d.Kind, d.License) && l == null)
						d.Preview = ""; // A new sealed listing without a file starts with an empty preview.

					bar.IsVisible = true;
					// Progress<T> raises its callback on the context that created it, so the bar
					// is updated on the UI thread.
					await Market.Save(d, l, new Progress<double>(r => bar.Value = r));
					// The dialog closes before the toast and the done callback run.
					w.CloseDialog();
					w.Toast(I18n.T(l == null ? "mk.published" : "mk.saved", ("title", d.Title)));
					done?.Invoke();
				}
				catch (Exception exc)
				{
					// Any failure shows Market.Explain's message, re-enables the buttons and hides
					// the bar. The dialog stays open with its values intact so the user can retry.
					w.Toast(Market.Explain(exc), true);
					(nextButton.IsEnabled, back.IsEnabled) = (true, true);
					bar.IsVisible = false;
				}
			}

			back.Click += (_, _) => { if (step > 0) Go(step - 1); };
			nextButton.Click += (_, _) =>
			{
				// Only the current step and the steps before it are checked; later steps are
				// checked when reached.
				var issues = Issues(step);
				problems.Children.Clear();
				if (issues.Count > 0)
				{
					foreach (var p in issues)
						problems.Children.Add(UiHelpers.Row(6, UiHelpers.Icon("M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01", 13, UiHelpers.Res("Warn")), UiHelpers.Text(p, "small", brush: UiHelpers.Res("Warn"))));
					return;
				}
				// Steps 0 and 1 advance; step 2 starts Send without awaiting it, and Send handles
				// its own errors.
				if (step < 2)
					Go(step + 1);
				else
					_ = Send();
			};

			var form = UiHelpers.Col(14, dots, stepsHost, problems, bar);
			var side = UiHelpers.Col(10, UiHelpers.Text(I18n.T("lw.preview"), "small muted"), previewHost, UiHelpers.Text(I18n.T("lw.preview.text"), "small faint", wrap: true));
			side.Width = 268;
			// The form fills the free width, and the preview column takes its fixed 268 width.
			var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 22 };
			grid.Children.Add(form);
			Grid.SetColumn(side, 1);
			grid.Children.Add(side);

			// Fills stepsHost and the dots before the dialog opens; UpdatePreview then draws the
			// first card once its timer fires.
			Go(step);
			UpdatePreview();
			// The footer holds Cancel, then the shared Back and Next buttons that Go and Send
			// update.
			w.Dialog(l == null ? I18n.T("mk.new") : I18n.T("mk.edit"), grid, 940,
				UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog), back, nextButton);
		}

		/// <summary>
		/// Multi-line boxes accept Enter, align text to the top, are at least 96 high, and wrap
		/// unless mono. Mono boxes use the Mono font at 12.5, never wrap, and are at least 110
		/// high. max becomes MaxLength.
		/// </summary>
		internal static TextBox CreateTextBox(string value, string hint, bool multi = false, int max = 200, bool mono = false)
		{
			var t = new TextBox { Text = value, Watermark = hint, AcceptsReturn = multi,
				TextWrapping = multi && !mono ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multi ? 96 : 0, MaxLength = max,
				VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center };
			if (mono)
			{
				t.FontFamily = Mono;
				t.FontSize = 12.5;
				t.MinHeight = 110;
			}
			return t;
		}

		/// <summary>
		/// Stacks a muted label, the input and an optional faint hint; a null hint adds no third
		/// row.
		/// </summary>
		internal static Control CreateLabeledField(string label, Control input, string? hint = null)
		{
			var c = UiHelpers.Col(5, UiHelpers.Text(label, "small muted"), input);
			if (hint != null)
				c.Children.Add(UiHelpers.Text(hint, "small faint", wrap: true));
			return c;
		}
	}
}
