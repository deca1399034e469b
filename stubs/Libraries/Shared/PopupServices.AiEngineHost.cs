// Stand-in for the GUI library's popup and settings services (PopupServices): the AI engine host's members.
using Microsoft.Win32;

public static partial class PopupServices
{
    /// <summary>The product's registration key. This stand-in holds no key: the seat is unlicensed and it always answers null.</summary>
    public static RegistryKey OpenRegistrationKey(bool readOnly) => null;
}
