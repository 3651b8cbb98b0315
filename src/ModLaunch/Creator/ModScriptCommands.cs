/*
 * Defines the catalog of script commands offered by the creator, split into six groups, and flags
 * the ones added in the newer command set. `Syntax` and `Doc` look up localized help text by
 * command name. `Matches` filters the catalog against a search query over the name and both help
 * texts. A self-test compiles sample scripts that use the new commands, checks the package data
 * they produce, and checks that the catalog agrees with the compiler's own list.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModScriptX;

namespace ModLaunch.Creator;

public static class ModScriptCommands
{
    public static readonly string[] Groups = { "meta", "logic", "vars", "stardew", "world", "files" };

    /// <summary>
    /// Groups are concatenated in the order of `Groups`; within each group the older names come
    /// first, then the new ones. Counting the second lists gives 45 new commands: 9 + 3 + 12 + 12 +
    /// 6 + 3.
    /// </summary>
    public static readonly Cmd[] All = Make("meta",
        "mod version author about game icon needs",
        "id tags license update_key min_api changelog readme credits optional"
    ).Concat(Make("logic",
        "let if else for while when def return break import expr listcomp method",
        "repeat switch try")
    ).Concat(Make("vars",
        "print",
        "inc dec push pop put del swap debug assert warn error stop")
    ).Concat(Make("stardew",
        "edit entry dialogue mail image",
        "remove recipe craft gift quest event schedule trigger item shop option token")
    ).Concat(Make("world",
        "",
        "map patch_image patch_map warp sound include")
    ).Concat(Make("files",
        "config ini copy write json",
        "append mkdir jsonset")
    ).ToArray();

    /// <summary>
    /// Splitting with `RemoveEmptyEntries` lets an empty list, like the older "world" list, add
    /// nothing, and doubled spaces create no blank commands.
    /// </summary>
    static Cmd[] Make(string group, string old, string fresh)
    {
        var list = new List<Cmd>();
        list.AddRange(old.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => new Cmd(group, n, false)));
        list.AddRange(fresh.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => new Cmd(group, n, true)));
        return list.ToArray();
    }

    public sealed record Cmd(string Group, string Name, bool New);

    /// <summary>
    /// Recounted by scanning `All` on every read.
    /// </summary>
    public static int NewCount => All.Count(c => c.New);
    public static string Syntax(Cmd c) => I18n.T("cr.doc." + c.Name + ".syntax");
    public static string Doc(Cmd c) => I18n.T("cr.doc." + c.Name);

    /// <summary>
    /// An empty query matches every command. A whitespace query is not trimmed, so it only matches
    /// text that contains that whitespace.
    /// </summary>
    public static bool Matches(Cmd c, string query)
        => query == ""
           || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
           || Syntax(c).Contains(query, StringComparison.OrdinalIgnoreCase)
           || Doc(c).Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each check throws with a short label naming the feature that failed. The returned string is
    /// the success report.
    /// </summary>
    [SelfTest]
    static string ModScript13CommandsCompile()
    {
        var b = ModScript.Compile("""
mod "Тест 13"
version 1.0.0
game stardew-valley
id "Me.Test13"
tags QoL farming qol
license "MIT"
update_key "Nexus:1234"
min_api 4.0.0
optional "spacechase0.JsonAssets"
changelog "1.0.0" "Первый выпуск"
option Prices = normal cheap normal
token Bonus = 2
edit "Data/Objects" "472" Price = $Prices
remove "Data/Objects" "999"
recipe "Пирог" = "296 1/1 10/236/default"
trigger "Me_Bonus" "DayStarted" = "AddMoney 500" "AddMail Current Hi"
item "Me_Gem" name "Камень" price 500 category -2
shop "SeedShop" sells "(O)472" price 20
warp "Farm" 64 15 "Town" 0 54
jsonset "data/cfg.json" "a.b" = 5
append "log.txt" = "раз"
append "log.txt" = "два"
let n = 0
repeat 3 {
  inc n 2
}
switch $n {
  case 5 {
    print "пять"
  }
  case 6 {
    let hit = yes
  }
  default {
    print "нет"
  }
}
push list = 1
push list "два"
pop list into last
put costs "472" = 20
swap n last
try {
  edit "Data/Objects"
}
catch {
  print "поймали $error"
}
assert $last == 6 "last должен быть 6"
warn "проверка"
stop
print "не выполнится"
""");
        // Only non-warning diagnostics fail the test, because the script's `warn` is expected to
        // leave a warning.
        var bad = b.Diags.Where(x => !x.Warning).Select(x => $"{x.Line}:{x.Message}").ToList();
        if (bad.Count > 0) throw new Exception(string.Join("; ", bad));
        if (b.UniqueIdOverride != "Me.Test13" || Projects.UniqueId(b) != "Me.Test13") throw new Exception("id");
        // The input tags "QoL farming qol" must come out as "qol,farming", so tags are lowercased
        // and deduplicated in first-seen order. Exactly one update key is allowed.
        if (string.Join(",", b.Tags) != "qol,farming" || b.License != "MIT" || b.UpdateKeys is not [{ } key] || key != "Nexus:1234" || b.MinApi != "4.0.0")
            throw new Exception("meta");
        // The option lists "normal cheap normal"; the allowed values must be the two distinct
        // values in either order.
        if (b.Options is not [("Prices", var opt)] || opt["AllowValues"]?.ToString() is not ("cheap, normal" or "normal, cheap"))
            throw new Exception("option");
        // The first change is the `edit`, whose `$Prices` reference must become the token form
        // "{{Prices}}".
        var priced = b.Changes[0]["Fields"]?["472"]?["Price"]?.ToString();
        if (priced != "{{Prices}}") throw new Exception("option token in edit: " + priced);
        // `remove` must keep key "999" present with a JSON null value, which is why both the null
        // check and `ContainsKey` are needed.
        if (b.Tokens.Count != 1 || b.Changes[1]["Entries"]?["999"] != null || !((JsonObject)b.Changes[1]["Entries"]!).ContainsKey("999"))
            throw new Exception("token/remove");
        var actions = b.Changes.FirstOrDefault(c => c["Target"]?.ToString() == "Data/TriggerActions")?["Entries"]?["Me_Bonus"]?["Actions"] as JsonArray;
        if (actions == null || actions.Count != 2) throw new Exception("trigger");
        var gem = b.Changes.FirstOrDefault(c => c["Target"]?.ToString() == "Data/Objects" && c["Entries"]?["Me_Gem"] != null);
        if (gem == null || gem["Entries"]?["Me_Gem"]?["Price"]?.GetValue<int>() != 500) throw new Exception("item");
        var shop = b.Changes.FirstOrDefault(c => c["Target"]?.ToString() == "Data/Shops")?["TargetField"] as JsonArray;
        if (shop == null || shop.Count != 2) throw new Exception("shop");
        if (b.Changes.FirstOrDefault(c => c["Action"]?.ToString() == "EditMap")?["AddWarps"]?[0]?.ToString() != "64 15 Town 0 54")
            throw new Exception("warp");
        // Whitespace and line breaks are stripped so the check ignores how the JSON is indented.
        if (b.Writes.FirstOrDefault(w => w.Rel == "data/cfg.json").Data?.Replace(" ", "").Replace("\n", "").Replace("\r", "") != "{\"a\":{\"b\":5}}")
            throw new Exception("jsonset");
        // Both `append` lines must merge into one write, each ending in "\n".
        if (b.Writes.FirstOrDefault(w => w.Rel == "log.txt").Data != "раз\nдва\n")
            throw new Exception("append");
        // Trace: n goes from 0 to 6 over three `inc n 2`, so case 6 sets hit. `pop` moves the last
        // pushed item into last, and `swap` then leaves n holding that item and last holding "6".
        if (b.Vars.GetValueOrDefault("hit") != "yes" || b.Vars.GetValueOrDefault("n") != "два" || b.Vars.GetValueOrDefault("last") != "6")
            throw new Exception("repeat/switch/pop/swap: " + string.Join(" ", b.Vars));
        if (b.Vars.GetValueOrDefault("costs") != """{"472":20}""") throw new Exception("put: " + b.Vars.GetValueOrDefault("costs"));
        // The `edit` inside `try` lacks its fields; the catch must run and log its message with
        // `$error`.
        if (!b.Log.Any(l => l.Contains("поймали"))) throw new Exception("try/catch");
        // `stop` must end the run before the last print, and `warn` must yield a warning whose
        // message is prefixed "err.user|".
        if (b.Log.Any(l => l.Contains("не выполнится")) || !b.Diags.Any(x => x.Warning && x.Message == "err.user|проверка")) throw new Exception("stop/warn");
        var runtime = ModScript.Compile("""
mod "x"
game stardew-valley
assert 1 > 2 "нет"
error "стоп"
case 1 {
}
""");
        // The failed assert, the `error` and the `case` outside a `switch` must each report one
        // error, three in all.
        if (runtime.Diags.Count(x => !x.Warning) != 3) throw new Exception("assert/error/case: " + string.Join("; ", runtime.Diags.Select(x => x.Message)));
        // Checks that the command names `text` and `item` still work as variable names in plain
        // assignments.
        var named = ModScript.Compile("""
mod "x"
game stardew-valley
text = "hi"
item = 2
print "$text $item"
""");
        if (named is not { Ok: true, Log: [{ } hello] } || !hello.EndsWith("hi 2")) throw new Exception("assignment to command names");
        // Names must be unique across all groups, and every new name must appear in the compiler's
        // `Commands13` list.
        if (All.Select(c => c.Name).Distinct().Count() != All.Length
            || All.Any(c => c.New && !ModScript.Commands13.Contains(c.Name)))
            throw new Exception("catalog");
        return $"{NewCount} new commands compile into Content Patcher/package data";
    }
}
