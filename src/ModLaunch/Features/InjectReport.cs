using System.Collections.Generic;

namespace ModLaunch.Features;

public sealed record InjectReport(
    long Ms,
    int Applied,
    int Skipped,
    bool LoaderBack,
    List<string> Notes);
