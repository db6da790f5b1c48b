// Stand-in for the maker's libraries that the code names only in `using` lines (ErrorLogger,
// logger, validatorWPF.Support, testSupport, SDD_Interfaces), which can't be had: empty namespaces.
namespace ErrorLogger { }

namespace logger { }

namespace validatorWPF.Support { }

namespace testSupport { }

namespace SDD_Interfaces { }
