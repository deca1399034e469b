// Stands in for the C/C++ code engine's language service contract (CppProjectEngine.Interfaces.ICppLanguageService),
// which the active language service object implements.
namespace CppProjectEngine.Interfaces
{
	public partial interface ICppLanguageService
	{
	}
}

namespace CppLanguageService
{
	public partial class CppLanguageServiceObject : CppProjectEngine.Interfaces.ICppLanguageService
	{
	}
}
