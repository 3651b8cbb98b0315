/*
 * Value records: a statement with optional target and expression, and an event hook holding
 * statements.
 */
using System.Collections.Generic;

namespace ModScriptX;

public sealed record Stmt(
    string Kind,
    string? Target,
    string? Expr,
    int Line);

public sealed record Hook(
    string Event,
    List<Stmt> Body,
    int Line);
