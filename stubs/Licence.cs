// Stand-in for the maker's licence library (CPIUserSoftwareLicence, also spelt
// DRAROTIXUserSoftwareLicence), which can't be had: only the names the code uses. Nothing in it
// can answer a licence as valid.
namespace CPIUserSoftwareLicence
{
    public enum LicenceStatus
    {
        licenceValid,
        licenceToExpire,
        licenceNotFound,
        licenceInvalidTimeExpired,
        licenceInvalidRequestCorrupt,
        licenceInvalidRequestAlteredCPUBIOS,
        licenceInvalidRequestAlteredDriveInformation
    }
}

namespace CPIUserSoftwareLicence.Control { }

namespace DRAROTIXUserSoftwareLicence { }
