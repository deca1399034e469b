/*
 * Reads the text editor's font face, size and plain-text colour from the IDE's read-only
 * font-and-colour storage. Each value is copied into the EditorFontInfo only when the storage
 * marks it valid, and the others keep their defaults. When the service is missing or the category
 * fails to open, a FontAndColorInfo with nothing set is returned.
 */
using System.Windows.Media;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualGDB.VSPackage
{
	public partial class VisualGDBPackageCommon : IFontsAndColorsReader
	{
		/// <summary>The text editor's font and its plain-text colour, read from the IDE's font-and-colour storage.</summary>
		public FontAndColorInfo b_2()
		{
			var info = new EditorFontInfo();
			var storage = GetService<SVsFontAndColorStorage, IVsFontAndColorStorage>();
			var category = DefGuidList.guidTextEditorFontCategory;
			if (storage != null && ErrorHandler.Succeeded(storage.OpenCategory(ref category, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS))))
			{
				// The finally block closes the category on every path once it has opened, even if
				// a read throws.
				try
				{
					var font = new FontInfo[1];
					if (ErrorHandler.Succeeded(storage.GetFont(new LOGFONTW[1], font)))
					{
						// For example, a 10-point font gives 10 * 96 / 72, about 13.3.
						if (font[0].bFaceNameValid != 0)
							info.d = new Typeface(font[0].bstrFaceName);
						// The storage gives points; the editor draws in pixels of 1/96 inch.
						if (font[0].bPointSizeValid != 0)
							info.g = font[0].wPointSize * 96.0 / 72;
					}
					var item = new ColorableItemInfo[1];
					if (ErrorHandler.Succeeded(storage.GetItem("Plain Text", item)) && item[0].bForegroundValid != 0)
					{
						uint color = item[0].crForeground;
						// The value is a Windows COLORREF with red in the low byte, so 0x00FF8000
						// gives red 0x00, green 0x80 and blue 0xFF.
						info.b = Color.FromRgb((byte)color, (byte)(color >> 8), (byte)(color >> 16));
					}
				}
				finally
				{
					storage.CloseCategory();
				}
			}
			return new FontAndColorInfo { u = info };
		}
	}
}
