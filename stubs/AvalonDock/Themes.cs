// Stand-in for AvalonDock (Xceed.Wpf.AvalonDock, docking layout): the package registry does not serve it here.
// Written from this project's callers only.
namespace Xceed.Wpf.AvalonDock.Themes
{
    /// <summary>
    /// A look of the docking manager; the stand-in keeps the choice and looks the same for every theme.
    /// </summary>
    public abstract class Theme
    {
    }

    public class GenericTheme : Theme
    {
    }

    public class AeroTheme : Theme
    {
    }

    public class VS2010Theme : Theme
    {
    }
}
