// Stand-in for the maker's libraries that the code names only in `using` lines (ErrorLogger,
// logger, validatorWPF.Support, testSupport, SDD_Interfaces), which can't be had, and
// CR5000ControlWPF.Utilities (DiagnosticPanel), whose library is not in this tree: empty namespaces.
namespace ErrorLogger { }

namespace logger { }

namespace validatorWPF.Support { }

namespace testSupport { }

namespace SDD_Interfaces { }

namespace CR5000ControlWPF.Utilities { }
