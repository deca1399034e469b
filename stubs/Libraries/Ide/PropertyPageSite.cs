// Stand-in for the IDE's property page frame where a test plays it: the page site (IPropertyPageSite) and the frame's service provider.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;

namespace Ide
{
    /// <summary>Records the status changes a page reports, as the frame would to enable its Apply button.</summary>
    public partial class PropertyPageSite : IPropertyPageSite
    {
        public readonly List<uint> StatusChanges = new List<uint>();

        public void OnStatusChange(uint dwFlags) => StatusChanges.Add(dwFlags);

        public void GetLocaleID(out uint pLocaleID) => pLocaleID = 0x409;

        public void GetPageContainer(out object ppunk) => ppunk = null;

        public int TranslateAccelerator(MSG[] pMsg) => VSConstants.S_FALSE;
    }

    /// <summary>A frame's service provider that offers no services.</summary>
    public partial class EmptyOleServiceProvider : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            return VSConstants.E_NOINTERFACE;
        }
    }
}
