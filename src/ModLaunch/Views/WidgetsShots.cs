using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>"Виджеты" - screenshots of the home widgets, the widget gallery, the per-widget
/// editor and the Steam games page.</summary>
public static class WidgetsShots
{
    /// <summary>A preset widget layout: a large game tile, a note, clock, playtime, random game,
    /// Steam and continue widgets.</summary>
    static void Layout() => Settings.Data["widgets"] = new JsonArray
    {
        JsonValue.Create("game l game=steam%3A1245620"),
        JsonValue.Create("note s text=" + Uri.EscapeDataString(I18n.T("v12w.shot.note"))),
        JsonValue.Create("clock s tint=violet"),
        JsonValue.Create("playtime s tint=green"),
        JsonValue.Create("random s from=steam"),
        JsonValue.Create("steam m"),
        JsonValue.Create("continue m")
    };

    [DemoShots]
    static void WidgetsStudio1Home(Shots s)
    {
        // Each shot sets the layout itself, so it does not depend on earlier shots. An entry reads
        // "kind size key=value", and values are URL-escaped (%3A is ":").
        Layout();
        s.Window.Navigate(() => new HomePage());
        s.Pump(900);
        // Only the first ScrollViewer is scrolled, by 520. If there is none, the shot is taken
        // unscrolled.
        if (s.Window.CurrentPage?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is { } sv1)
            sv1.Offset = new Vector(0, 520);
        s.Pump(500);
        s.Save("v12w-1-home");
    }

    [DemoShots]
    static void WidgetsStudio2Gallery(Shots s)
    {
        Layout();
        s.Window.Navigate(() => new HomePage());
        s.Pump(600);
        (s.Window.CurrentPage as HomePage)?.OpenStudio(-1, -1, "clock");   // add-mode preselect
        s.Pump(700);
        s.Save("v12w-2-gallery");
        // Each dialog is closed before the next opens, so every shot shows a single dialog.
        s.Window.CloseDialog();
        (s.Window.CurrentPage as HomePage)?.OpenStudio(0, -1, null);       // edit mode
        s.Pump(700);
        s.Save("v12w-3-edit");
        s.Window.CloseDialog();
        // Removing the key brings back whatever layout applies without a "widgets" entry.
        // WidgetsStudio1Home leaves its preset in place.
        Settings.Data.Remove("widgets");
    }

    [DemoShots]
    static void WidgetsStudio3Steam(Shots s)
    {
        s.Window.Navigate(() => new SteamGamesPage(""));
        s.Pump(900);
        s.Save("v12w-4-steam");
    }
}
