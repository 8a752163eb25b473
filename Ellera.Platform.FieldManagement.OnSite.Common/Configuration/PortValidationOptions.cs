/*
 * Options class with a single settable flag, ShouldValidateCallingApplicationSignature, and no
 * behaviour of its own.
 */
namespace Ellera.Platform.FieldManagement.OnSite.Common.Configuration
{
    public class PortValidationOptions
    {
        public bool ShouldValidateCallingApplicationSignature { get; set; }
    }
}
