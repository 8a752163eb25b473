/*
 * Declares one synchronous query that returns a PremierInstallationType value.
 */
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface IPremierManager
{
	PremierInstallationType GetPremierInstallationType();
}
