/*
 * Presents a VCProject's root as a filter node, keyed by name. ChildFilters wraps each top-level
 * VCFilter in a VcFilterNode and caches the result. GetFiles rebuilds its map of files on each
 * call.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Interfaces.Plugins;

partial class ProjectSyncSession : IProjectEditContext, IDisposable
{
	private partial class ProjectFolder : IProjectFolderEditContext
	{
		public abstract partial class FilterNode
		{
			public partial class VcProjectItemContainer : FilterNode
			{
				private readonly VCProject _Project;
				private Dictionary<string, FilterNode> _ChildFilters;

				public VcProjectItemContainer(VCProject project)
				{
					_Project = project;
				}

				public override Dictionary<string, FilterNode> ChildFilters
				{
					get
					{
						if (_ChildFilters == null)
						{
							// If building the dictionary throws, the cache stays null, null is
							// returned, and the next access tries again.
							try
							{
								this._ChildFilters = ((IVCCollection)_Project.Filters).OfType<VCFilter>().ToOverridingDictionary(c => c.Name, c => (FilterNode)new VcFilterNode(c));
							}
							catch { }
						}
						return _ChildFilters;
					}
				}

				public override Dictionary<string, VCFile> GetFiles()
				{
					// Nothing is cached here, so each call reflects the project's current files.
					return ((IVCCollection)_Project.Files).OfType<VCFile>().ToOverridingDictionary(c => c.Name);
				}
			}
		}
	}
}
