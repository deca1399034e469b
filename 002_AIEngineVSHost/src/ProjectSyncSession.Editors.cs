using System.Linq;
using System.Xml;
using VisualGDB.Interfaces.Plugins;

partial class ProjectSyncSession
{
    private partial class VcxprojEditor
    {
        /// <summary>
        /// Writes the session into the .vcxproj and its .filters: sources and headers go under their
        /// filters, the root tree under top-level filters. Removed items and deleted filters are then
        /// taken out of both documents, the package information is written, and both files are saved.
        /// </summary>
        public void Apply(ProjectSyncSession session)
        {
            SyncFolder((ProjectFolder)session.CategorizedFolders.Sources, sourcesFilter);
            SyncFolder((ProjectFolder)session.CategorizedFolders.Headers, headersFilter);
            SyncFolder((ProjectFolder)session.RootFolder, null);
            foreach (XmlItem item in allItems.Where(i => i.IsRemoved))
            {
                item.Element.ParentNode?.RemoveChild(item.Element);
                item.FilterElement?.ParentNode?.RemoveChild(item.FilterElement);
            }
            foreach (XmlFilter filter in allFilters.Where(f => f.IsDeleted))
                filter.Element.ParentNode?.RemoveChild(filter.Element);
            if (session.packageInformation.HasValue)
                WritePackageInformation(session.packageInformation.Value);
            SaveWithRetry(projectDocument.Save, projectPath);
            if (filtersDocument != null)
                SaveWithRetry(filtersDocument.Save, projectPath + ".filters");
        }

        /// <summary>
        /// The toolchain and BSP go into the property group labelled PackageDefinitionsLabel, which is
        /// made before the group that finds the components (FindComponentsLabel) so that it can use them.
        /// </summary>
        private void WritePackageInformation(ProjectPackageInformation information)
        {
            XmlElement root = projectDocument.DocumentElement;
            XmlElement group = root.SelectSingleNode("x:PropertyGroup[@Label='" + PackageDefinitionsLabel + "']", projectNamespaces) as XmlElement;
            if (group == null)
            {
                group = projectDocument.CreateElement("PropertyGroup", MSBuildNamespace);
                group.SetAttribute("Label", PackageDefinitionsLabel);
                XmlNode findComponents = root.SelectSingleNode("x:*[@Label='" + FindComponentsLabel + "']", projectNamespaces);
                root.InsertBefore(group, findComponents ?? root.FirstChild);
            }
            foreach (var property in new[] { ("ToolchainID", information.ToolchainID), ("ToolchainVersion", information.ToolchainVersion), ("BSP_ID", information.BSP_ID), ("BSP_VERSION", information.BSP_VERSION), ("RelativeBSPPath", information.RelativeBSPPath) })
            {
                XmlElement element = group.SelectSingleNode("x:" + property.Item1, projectNamespaces) as XmlElement;
                if (element == null)
                    element = (XmlElement)group.AppendChild(projectDocument.CreateElement(property.Item1, MSBuildNamespace));
                element.InnerText = property.Item2 ?? "";
            }
        }
    }

    private partial class VcprojEditor
    {
        /// <summary>
        /// Writes the session into the .vcproj: sources and headers go under their filters (the file
        /// list itself when the project has no such filter), then the root tree; removed files and
        /// filters are taken out and the file is saved.
        /// </summary>
        public void Apply(ProjectSyncSession session)
        {
            SyncFolder((ProjectFolder)session.CategorizedFolders.Sources, sourcesFilter ?? rootFilter);
            SyncFolder((ProjectFolder)session.CategorizedFolders.Headers, headersFilter ?? rootFilter);
            SyncFolder((ProjectFolder)session.RootFolder, rootFilter);
            foreach (VcprojFile file in allFiles.Where(f => f.IsRemoved))
                file.Element.ParentNode?.RemoveChild(file.Element);
            foreach (VcprojFilter filter in allFilters.Where(f => f.IsRemoved))
                filter.Element.ParentNode?.RemoveChild(filter.Element);
            SaveWithRetry(document.Save, projectPath);
        }
    }
}
