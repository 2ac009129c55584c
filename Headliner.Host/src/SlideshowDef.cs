namespace Headliner.Host;

/// <summary>A named slideshow: a folder of pictures and how they show.</summary>
public sealed class SlideshowDef
{
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    /// <summary>Seconds each picture shows.</summary>
    public int Seconds { get; set; } = 8;
    /// <summary>"Fade" or "Cut".</summary>
    public string Transition { get; set; } = "Fade";
    /// <summary>"Fit" shows the whole picture; "Fill" covers the screen.</summary>
    public string Sizing { get; set; } = "Fit";
    /// <summary>Behind a fitted picture: "Ambient" (a blurred copy of it), "Black" or "Custom".</summary>
    public string Background { get; set; } = "Ambient";
    public string CustomColor { get; set; } = "#1F4FA3";
    /// <summary>Also show the pictures while a video plays.</summary>
    public bool OverVideo { get; set; }
}
