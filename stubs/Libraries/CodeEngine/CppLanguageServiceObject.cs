// Plain stand-in for the C/C++ code engine's language service object and its inner engine, which no registry serves.
namespace CppLanguageService
{
    public partial class CppLanguageServiceObject
    {
        public static CppLanguageServiceObject ActiveService { get; set; }

        public CppProjectEngine.CppEngineService InnerService { get; set; }
    }
}

namespace CppProjectEngine
{
    public partial class CppEngineService
    {
    }
}
