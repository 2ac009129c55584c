using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Headliner.Host;

/// <summary>
/// Joins MainWindow.xaml to the hand-written wiring in MainWindow.Elements: the markup loads here, and
/// each element it numbers is passed to ConnectElement. The markup compiler's own copy of this
/// code is left out of the build (see Headliner.Host.csproj).
/// </summary>
public partial class MainWindow : IComponentConnector, IStyleConnector
{
    private bool _contentLoaded;

    /// <summary>Loads the compiled markup into this window, once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("/Headliner;component/src/mainwindow.xaml", UriKind.Relative));
    }

    void IComponentConnector.Connect(int connectionId, object target) => ConnectElement(connectionId, target);

    /// <summary>Events inside templates: the two info marks of a ResultList row.</summary>
    void IStyleConnector.Connect(int connectionId, object target)
    {
        if (connectionId is 189 or 190)
            ((TextBlock)target).MouseLeftButtonDown += Info_Down;
    }
}
