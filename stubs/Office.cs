// Stand-in for the Office core interop assembly (Microsoft.Office.Core) and for Office's own side of
// the ribbon and of custom task panes: Ribbon loads an add-in's ribbon XML and calls the callbacks it
// names, CTPFactory creates a pane's content control from its ProgID and docks it in a host window.
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Microsoft.Office.Core;

public interface IRibbonExtensibility
{
    string GetCustomUI(string RibbonID);
}

public interface IRibbonUI
{
}

public interface IRibbonControl
{
    string Id { get; }
}

public interface ICustomTaskPaneConsumer
{
    void CTPFactoryAvailable(ICTPFactory CTPFactoryInst);
}

public interface ICTPFactory
{
    CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object? CTPParentWindow = null);
}

public enum MsoCTPDockPosition
{
    msoCTPDockPositionLeft = 0,
    msoCTPDockPositionRight = 2
}

public class CustomTaskPane
{
    private readonly Control _content;
    private MsoCTPDockPosition _dockPosition;
    private bool _visible;

    internal CustomTaskPane(string title, Control content, Control? hostWindow)
    {
        Title = title;
        _content = content;
        _content.Visible = false;
        hostWindow?.Controls.Add(content);
    }

    public string Title { get; }

    public object ContentControl => _content;

    public MsoCTPDockPosition DockPosition
    {
        get => _dockPosition;
        set
        {
            _dockPosition = value;
            _content.Dock = value == MsoCTPDockPosition.msoCTPDockPositionRight ? DockStyle.Right : DockStyle.Left;
        }
    }

    public int Width
    {
        get => _content.Width;
        set => _content.Width = value;
    }

    /// <summary>
    /// A new pane is hidden until the add-in shows it, as in Office.
    /// </summary>
    public bool Visible
    {
        get => _visible;
        set => _content.Visible = _visible = value;
    }
}

/// <summary>
/// The host's task pane factory; the panes it creates are docked in the host window when one is given.
/// </summary>
public class CTPFactory : ICTPFactory
{
    private readonly Control? _hostWindow;

    public CTPFactory(Control? hostWindow = null)
    {
        _hostWindow = hostWindow;
    }

    public CustomTaskPane? Created { get; private set; }

    public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object? CTPParentWindow = null)
    {
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(CTPAxID)).First(type => type != null);
        return Created = new CustomTaskPane(CTPTitle, (Control)Activator.CreateInstance(type), _hostWindow);
    }
}

/// <summary>
/// The host's ribbon: loading it calls the onLoad callback, and Invoke calls the callback that an
/// attribute of a control names (onAction for a click, getImage for its image).
/// </summary>
public class Ribbon : IRibbonUI
{
    private readonly object _addIn;

    public Ribbon(IRibbonExtensibility addIn, string ribbonID)
    {
        _addIn = addIn;
        CustomUI = XElement.Parse(addIn.GetCustomUI(ribbonID));
        Call((string)CustomUI.Attribute("onLoad"), this);
    }

    public XElement CustomUI { get; }

    public object? Invoke(string controlId, string callbackAttribute)
    {
        var control = CustomUI.Descendants().Single(element => (string?)element.Attribute("id") == controlId);
        return Call((string)control.Attribute(callbackAttribute), new RibbonControl(controlId));
    }

    private object? Call(string callback, object argument)
    {
        return _addIn.GetType().GetMethod(callback).Invoke(_addIn, new[] { argument });
    }

    private class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
