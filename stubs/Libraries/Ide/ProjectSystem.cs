// Stands in for the IDE's project system (Microsoft.VisualStudio.ProjectSystem, not served by any registry): the
// configured project and the debug-launch contracts that a project's debugger rule hands its launch to.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.ProjectSystem
{
	/// <summary>A project as loaded from its file.</summary>
	public partial class UnconfiguredProject
	{
		public string FullPath { get; set; }
	}

	/// <summary>A configuration of a project, named by its dimensions ("Configuration", "Platform", ...).</summary>
	public partial class ProjectConfiguration
	{
		public IImmutableDictionary<string, string> Dimensions { get; set; } = ImmutableDictionary<string, string>.Empty;
	}

	/// <summary>A project in one of its configurations.</summary>
	public partial class ConfiguredProject
	{
		public UnconfiguredProject UnconfiguredProject { get; set; }

		public ProjectConfiguration ProjectConfiguration { get; set; }
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.Debug
{
	/// <summary>Registers a launch provider under the debugger name that a project's rule selects.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public partial class ExportDebuggerAttribute : Attribute
	{
		public ExportDebuggerAttribute(string debuggerName)
		{
		}
	}

	[Flags]
	public enum DebugLaunchOptions
	{
		None = 0,
		NoDebug = 1,
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debug
{
	using Microsoft.VisualStudio.ProjectSystem.Debug;

	public enum DebugLaunchOperation
	{
		DoNotStart,
		CreateProcess,
		AlreadyRunning,
		Custom,
	}

	/// <summary>One target that the IDE's debugger is to launch.</summary>
	public partial interface IDebugLaunchSettings
	{
		IList<Guid> AdditionalDebugEngines { get; }
		string Arguments { get; }
		string CurrentDirectory { get; }
		IDictionary<string, string> Environment { get; }
		string Executable { get; }
		Guid LaunchDebugEngineGuid { get; }
		DebugLaunchOperation LaunchOperation { get; }
		DebugLaunchOptions LaunchOptions { get; }
		string Options { get; }
		string PortName { get; }
		Guid PortSupplierGuid { get; }
		int ProcessId { get; }
		Guid ProcessLanguageGuid { get; }
		string RemoteMachine { get; }
		bool SendToOutputWindow { get; }
		IntPtr StandardErrorHandle { get; }
		IntPtr StandardInputHandle { get; }
		IntPtr StandardOutputHandle { get; }
		object Unknown { get; }
		VsAppPackageLaunchInfo AppPackageLaunchInfo { get; }
		IVsHierarchy Project { get; }
	}

	/// <summary>The base of a project's debug launcher: the project system asks it whether and what to launch.</summary>
	public abstract partial class DebugLaunchProviderBase
	{
		protected DebugLaunchProviderBase(ConfiguredProject configuredProject)
		{
			ConfiguredProject = configuredProject;
		}

		protected ConfiguredProject ConfiguredProject { get; }

		public abstract Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions);

		public abstract Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);
	}
}
