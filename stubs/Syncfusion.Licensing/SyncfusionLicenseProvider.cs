// Stands in for Syncfusion.Licensing (SyncfusionLicenseProvider): App registers its licence key at
// start. The stand-in has nothing to unlock: it takes the call and treats no key as valid.
namespace Syncfusion.Licensing
{
    /// <summary>
    /// Takes the licence key of the control library.
    /// </summary>
    public static class SyncfusionLicenseProvider
    {
        /// <summary>Takes the key; no key is checked or accepted as valid, and nothing is granted.</summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
