/*
 * Debug launch provider for project-system projects that accepts every launch request and produces
 * one custom launch settings object. QueryDebugTargetsAsync asks IdePackageHost for the engine
 * options and the engine and port supplier GUIDs, using the project path and the Platform
 * dimension. DebugLaunchSettings carries those three values and the launch options to the
 * debugger, with all other fields fixed to empty, zero or null.
 */
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace VisualGDBDebugService
{
	[ExportDebugger("VisualGDBDebugger")]
	public class VisualGDBDebugLauncher : DebugLaunchProviderBase
	{
		[ImportingConstructor]
		public VisualGDBDebugLauncher(ConfiguredProject configuredProject)
			: base(configuredProject)
		{
		}

		public override Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions)
		{
			// Launch is always allowed; which engine runs is decided in QueryDebugTargetsAsync.
			return Task.FromResult(true);
		}

		public override Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
		{
			Guid engineGuid, portSupplierGuid;
			string projectPath = ConfiguredProject.UnconfiguredProject.FullPath;
			// The Dimensions indexer throws if the configuration has no Platform dimension.
			string platform = ConfiguredProject.ProjectConfiguration.Dimensions["Platform"];
			// Fills engineGuid and portSupplierGuid as out parameters alongside the returned
			// options string.
			string engineOptions = IdePackageHost.GetDebugEngineOptions(projectPath, platform, out engineGuid, out portSupplierGuid);
			return Task.FromResult<IReadOnlyList<IDebugLaunchSettings>>(new IDebugLaunchSettings[] { new DebugLaunchSettings(engineGuid, portSupplierGuid, engineOptions, launchOptions) });
		}

		private class DebugLaunchSettings : IDebugLaunchSettings
		{
			private Guid debugEngineGuid;
			private string engineOptions;
			private Guid portSupplierGuid;
			private DebugLaunchOptions _LaunchOptions;

			public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, DebugLaunchOptions launchOptions)
			{
				this.debugEngineGuid = debugEngineGuid;
				this.portSupplierGuid = portSupplierGuid;
				this.engineOptions = engineOptions;
				_LaunchOptions = launchOptions;
			}

			public IList<Guid> AdditionalDebugEngines => null;

			public string Arguments => "";

			public string CurrentDirectory => "";

			public IDictionary<string, string> Environment => null;

			public string Executable => "unused.exe";

			public Guid LaunchDebugEngineGuid => debugEngineGuid;

			/// <summary>
			/// A custom launch hands Options to the engine named by LaunchDebugEngineGuid instead
			/// of starting a process from the executable, arguments and directory fields.
			/// </summary>
			public DebugLaunchOperation LaunchOperation => DebugLaunchOperation.Custom;

			public DebugLaunchOptions LaunchOptions => _LaunchOptions;

			public string Options => engineOptions;

			public string PortName => "$default";

			public Guid PortSupplierGuid => portSupplierGuid;

			public int ProcessId => 0;

			public Guid ProcessLanguageGuid => Guid.Empty;

			public string RemoteMachine => null;

			public bool SendToOutputWindow => false;

			public IntPtr StandardErrorHandle => IntPtr.Zero;

			public IntPtr StandardInputHandle => IntPtr.Zero;

			public IntPtr StandardOutputHandle => IntPtr.Zero;

			public object Unknown => null;

			public VsAppPackageLaunchInfo AppPackageLaunchInfo => default(VsAppPackageLaunchInfo);

			public IVsHierarchy Project => null;
		}
	}
}
