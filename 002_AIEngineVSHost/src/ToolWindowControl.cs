using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage;

public enum ToolWindowActivationMode
{
	DoNotActivate,
	Activate,
}

/// <summary>
/// The IDE's pane of one tool window: it hosts the control that its registration creates (a WPF element as the
/// pane's content, a WinForms control as its window).
/// </summary>
public class ToolWindowFrame<TControl> : ToolWindowPane where TControl : class
{
	System.Windows.Forms.Control m_FormsControl;

	public TControl Control { get; private set; }

	public void AttachControl(TControl control)
	{
		Control = control;
		m_FormsControl = control as System.Windows.Forms.Control;
		if (m_FormsControl == null)
			Content = control;
	}

	public override System.Windows.Forms.IWin32Window Window => (System.Windows.Forms.IWin32Window)m_FormsControl ?? base.Window;
}

/// <summary>
/// Registers one tool window with the package: its show command, and its control, created with the window the first
/// time a caller needs it and handed to the callers' actions.
/// </summary>
public partial class ToolWindowControl<_ControlClass, _WindowClass, _ActivationReasonEnum> : RegisteredItem
	where _ControlClass : class
	where _WindowClass : ToolWindowFrame<_ControlClass>
{
	readonly VisualGDBPackageCommon m_Package;

	public delegate void ControlCreatedHandler(_ControlClass control);

	/// <summary>Raised once, when the window's control has been created.</summary>
	public event ControlCreatedHandler ControlCreated;

	/// <summary>The control of the open window; default while the window has not been created.</summary>
	public _ControlClass Control { get; set; }

	/// <summary>Creates the window's control; by default its parameterless constructor, or a host over a new model.</summary>
	public Func<_ControlClass> ControlFactory { get; set; } = CreateDefaultControl;

	public _ActivationReasonEnum LastActivationReason { get; private set; }

	public bool IsActive { get; private set; }

	public ToolWindowControl(PackageServices services, VisualGDBPackageCommon package)
		: this(services, package, null, false)
	{
	}

	public ToolWindowControl(PackageServices services, VisualGDBPackageCommon package, PackageCommandSet? activationCommand, bool shownDuringInitialization)
	{
		m_Package = package;
		if (activationCommand.HasValue)
		{
			var id = new CommandID(typeof(PackageCommandSet).GUID, (int)activationCommand.Value);
			package?.GetService<IMenuCommandService, IMenuCommandService>()?.AddCommand(new MenuCommand((s, e) => Activate(default(_ActivationReasonEnum)), id));
		}
		if (shownDuringInitialization)
			Invoke(null, ToolWindowActivationMode.Activate);
	}

	static _ControlClass CreateDefaultControl()
	{
		var type = typeof(_ControlClass);
		// A host over a portable model (ToolWindowHost<T>) takes the factory of its model.
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ToolWindowHost<>))
		{
			var modelType = type.GetGenericArguments()[0];
			var factoryType = typeof(Func<>).MakeGenericType(modelType);
			var factory = Delegate.CreateDelegate(factoryType, typeof(Activator).GetMethod(nameof(Activator.CreateInstance), Type.EmptyTypes).MakeGenericMethod(modelType));
			return (_ControlClass)Activator.CreateInstance(type, factory);
		}
		return (_ControlClass)Activator.CreateInstance(type);
	}

	ToolWindowPane FindPane(bool create) => m_Package?.FindToolWindow(typeof(_WindowClass), 0, create);

	_ControlClass GetOrCreateControl()
	{
		if (Control == null)
		{
			Control = (ControlFactory ?? throw new InvalidOperationException("The tool window " + typeof(_WindowClass).Name + " cannot be created here")).Invoke();
			(FindPane(true) as _WindowClass)?.AttachControl(Control);
			ControlCreated?.Invoke(Control);
		}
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
		if (mode == ToolWindowActivationMode.Activate)
		{
			IsActive = true;
			(FindPane(false)?.Frame as IVsWindowFrame)?.Show();
		}
		action?.Invoke(control);
		return control;
	}

	/// <summary>Shows the window for the given reason (its show command passes the default one).</summary>
	public _ControlClass Activate(_ActivationReasonEnum reason, Action<_ControlClass> action = null)
	{
		LastActivationReason = reason;
		return Invoke(action, ToolWindowActivationMode.Activate);
	}

	public void HideWindow()
	{
		IsActive = false;
		(FindPane(false)?.Frame as IVsWindowFrame)?.Hide();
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

	void RegisteredItem.Start()
	{
	}

	/// <summary>The window's show command is a menu command of its own, so no command of the batch is its.</summary>
	bool RegisteredItem.TryHandle(CommandContext context, CommandArgs args, CommandResult result) => false;

	void RegisteredItem.Stop()
	{
	}

	void RegisteredItem.Reset()
	{
	}
}
