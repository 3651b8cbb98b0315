/*
 * Builds a template's code from its id, game and default author.
 */
using ModLaunch.Core;

namespace ModLaunch.Creator;

public sealed record Template(string Id, string Game, string Raw)
{
    /// <summary>
    /// Only the "blank" id gets the default name; others get their "cr.ex." translation.
    /// </summary>
    public string Code => Templates.Apply(this,
        Id == "blank" ? Templates.DefaultName() : I18n.T("cr.ex." + Id), Game, Templates.DefaultAuthor());
}
