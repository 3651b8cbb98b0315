/*
 * Takes screenshots of the AI builds page: the empty create view, the create view showing a seeded
 * result, a scrolled copy of that view, the saved-builds view and the profile achievements page.
 * The result is seeded by generating two builds for the first detected game that is not Minecraft
 * and has an external catalog. One of them is handed to AiBuildsPage.DemoResult before the create
 * page is rebuilt.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;

// AI-assisted mod-list builds.
namespace ModLaunch.Views
{
    public static class AiBuildsShots
    {
        /// <summary>
        /// Searches the window's visual tree for the first AiBuildsPage and returns its content
        /// only when that content is a ScrollViewer; otherwise it returns null.
        /// </summary>
        static ScrollViewer? FindScroll(Avalonia.Controls.Window w) =>
            (w.GetVisualDescendants().OfType<AiBuildsPage>().FirstOrDefault()?.Content as ScrollViewer);

        [DemoShots]
        static void AiBuilds98Shots(Shots s)
        {
            var w = s.Window;

            // Empty state — how most people will first see the page.
            w.Navigate(() => new AiBuildsPage("create"));
            s.Pump(900);
            s.Save("v98-0-ai-empty");

            // A seeded result, so the report and the card grid can be shot.
            var g = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found && !x.Def.IsMinecraft && x.Def.HasExternalCatalog);
            if (g != null)
            {
                // GetAwaiter().GetResult() blocks until each build is generated, so both are saved
                // before the page is rebuilt.
                var b = AiBuilds.Generate(g, "красивая графика и удобный интерфейс", "beauty", 8, true).GetAwaiter().GetResult();
                AiBuilds.Save(b);
                AiBuilds.Save(AiBuilds.Generate(g, "хардкор", "hardcore", 5, true).GetAwaiter().GetResult());
                AiBuildsPage.DemoResult(b, -1);
            }

            // When no game matches, nothing is seeded and this shot shows the same empty page as
            // the first.
            w.Navigate(() => new AiBuildsPage("create"));
            s.Pump(900);
            s.Save("v98-1-ai-result");
            if (w.Content is not null && FindScroll(w) is { } sc)
            {
                sc.Offset = new Avalonia.Vector(0, 560);
                s.Pump(500);
                s.Save("v98-1b-ai-result-list");
            }

            w.Navigate(() => new AiBuildsPage("mine"));
            s.Pump(900);
            s.Save("v98-2-ai-mine");

            w.Navigate(() => new ProfilePage("achievements"));
            s.Pump(900);
            s.Save("v98-3-player");
        }
    }
}
