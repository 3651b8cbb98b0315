/*
 * Sealed positional records for functions, language-tagged code strings and named uses with
 * name-value settings, each with an int Line.
 */
using System.Collections.Generic;

namespace ModScriptX;
public sealed record Function(string Name, List<string> Params, List<Stmt> Body, int Line);
public sealed record Native(string Lang, string Code, int Line);
public sealed record Use(string Name, List<(string name,string value)> Settings, int Line);
