/*
 * Carries whether the page wants the task pane hidden.
 */
using System;

namespace SyvaNor.Models.Events;

public class SetSidePanelClosedStateEventArgs : EventArgs
{
    public SetSidePanelClosedStateEventArgs(bool isClosed)
    {
        IsClosed = isClosed;
    }

    public bool IsClosed { get; set; }
}
