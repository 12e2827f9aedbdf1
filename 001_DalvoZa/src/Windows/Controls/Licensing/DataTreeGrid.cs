/*
 * Gives applications a public entry point for registering the DataTreeGrid control's license,
 * handing the content to the licensing layer together with the control type.
 */
using DalvoZa.Windows;
using DalvoZa.Windows.Licensing;

namespace DalvoZa.Windows.Controls.Licensing
{
    /// <summary>
    /// Provides an extension to the DalvoZa.Windows.Controls.DataTreeGrid class for subscription licensing.
    /// </summary>
    public static class DataTreeGrid
    {
        /// <summary>
        /// Because this control supports subscription licensing, you need to register your license, otherwise the software will run in time-limited evaluation mode.
        /// </summary>
        /// <param name="licenseContent">The XML license content associated with the signature, of type "DalvoZa.Windows.Controls.DataTreeGrid".</param>
        public static void SetLicense(string licenseContent)
        {
            // The control's Type tells the licensing layer which product the content belongs to.
            LicenseValidator.SetLicense(typeof(DalvoZa.Windows.Controls.DataTreeGrid), licenseContent);
        }
    }
}
