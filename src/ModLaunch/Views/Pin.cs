namespace ModLaunch.Views;

using Avalonia.Controls;
using System;

public sealed record Pin(long FileId, string Version, string FileName);
