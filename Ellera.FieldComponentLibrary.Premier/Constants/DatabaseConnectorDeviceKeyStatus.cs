/*
 * Device key states; Unknown comes first, so it is the default value.
 */
namespace Ellera.FieldComponentLibrary.Premier.Constants;

public enum DatabaseConnectorDeviceKeyStatus
{
    Unknown,
    PreApproved,
    Approved,
    Pending,
    Withdrawn,
}
