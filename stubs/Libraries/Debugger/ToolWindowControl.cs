// Stands in for the GUI library's tool-window registration (ToolWindowControl<,,>): the window's control, created
// when a caller first needs it and handed to the callers' actions.
using System;

public enum ToolWindowActivationMode
{
	DoNotActivate,
	Activate,
}

public partial class ToolWindowControl<_ControlClass, _WindowClass, _ActivationReasonEnum>
{
	/// <summary>The control of the open window; default while the window has not been created.</summary>
	public _ControlClass Control { get; set; }

	/// <summary>Creates the window's control; the IDE's window frame does it in the real library.</summary>
	public Func<_ControlClass> ControlFactory { get; set; }

	public _ActivationReasonEnum LastActivationReason { get; private set; }

	public bool IsActive { get; private set; }

	_ControlClass GetOrCreateControl()
	{
		if (Control == null)
			Control = (ControlFactory ?? throw new InvalidOperationException("The tool window " + typeof(_WindowClass).Name + " cannot be created here")).Invoke();
		return Control;
	}

	/// <summary>Creates the window if needed, records why, and runs the action on its control.</summary>
	public _ControlClass GetOrCreateModel(_ActivationReasonEnum reason, Action<_ControlClass> action)
	{
		LastActivationReason = reason;
		var control = GetOrCreateControl();
		action?.Invoke(control);
		return control;
	}

	/// <summary>Creates the window if needed, shows it, and runs the action on its control.</summary>
	public _ControlClass Invoke(Action<_ControlClass> action, ToolWindowActivationMode mode)
	{
		var control = GetOrCreateControl();
		IsActive |= mode == ToolWindowActivationMode.Activate;
		action?.Invoke(control);
		return control;
	}

	public void InvokeIfOpen(Action<_ControlClass> action)
	{
		if (Control != null)
			action(Control);
	}

	public _ControlClass GetExistingModel() => Control;

	public _ControlClass GetExistingControl() => Control;

	/// <summary>Runs the action on the open window's control; with reconnect, creates the window first.</summary>
	public void ReconnectModelInCurrentContextIfMatches(Action<_ControlClass> action, bool reconnect)
	{
		if (Control == null && reconnect)
			GetOrCreateControl();
		if (Control != null)
			action?.Invoke(Control);
	}
}
