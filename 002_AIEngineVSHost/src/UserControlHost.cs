/*
 * Wraps a newly created TControl that fills this host and supplies the host's caption. The control
 * is disposed together with the host.
 */
using System.Windows.Forms;

public class UserControlHost<TControl> : HostControlBase where TControl : UserControl, new()
{
    private readonly TControl _control;

    public TControl Control
    {
        get { return _control; }
    }

    public UserControlHost()
    {
        _control = new TControl();
        Control.Parent = this;
        Control.Dock = DockStyle.Fill;
        Control.Visible = true;
        Text = Control.Text;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
            Control.Dispose();
    }
}
