using System;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.VSPackage
{
	public partial class VisualGDBPackageCommon
	{
		IdePackageHost host;

		TestHostTitleUpdater titleUpdater;

		/// <summary>
		/// The package's start: on the IDE's main thread it creates the host with the DTE and the global services, then the
		/// host's tool windows. An experimental instance of the IDE (its registry root ends in "Exp") is the test host and gets
		/// the title that says so.
		/// </summary>
		protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
		{
			await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
			DTE = (DTE)await GetServiceAsync(typeof(DTE));
			activeInstance = this;
			// Set before the host makes its tool windows, whose hosts hook the package's Closing event through it.
			PopupServices.VisualGDBPackageImpl = this;
			host = new IdePackageHost(DTE, this, new GlobalServices());
			host.InitializeUi();
			if (DTE.RegistryRoot?.EndsWith("Exp", StringComparison.OrdinalIgnoreCase) == true)
				titleUpdater = new TestHostTitleUpdater(this);
			Closing += (sender, e) =>
			{
				titleUpdater?.Dispose();
				host.Dispose();
			};
			Initialized = true;
		}
	}
}
