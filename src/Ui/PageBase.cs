using System.Windows.Controls;

namespace Sweep.Ui;

/// <summary>Flat content contract: build UI in a constructor, expose a title.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    /// <summary>True when the page fills the window instead of scrolling.</summary>
    public virtual bool Fills => false;
    /// <summary>
    /// Does nothing by default; pages override it only when they need to.
    /// </summary>
    public virtual void Shown() { }
}
