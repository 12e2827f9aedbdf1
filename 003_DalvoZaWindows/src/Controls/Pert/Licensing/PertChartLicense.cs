/*
 * Two static classes, named after the PERT chart and network diagram controls, each pass license
 * text to LicenseValidator, keyed by the matching control type.
 */
using DalvoZa.Windows.Licensing;

namespace DalvoZa.Windows.Controls.Pert.Licensing
{
	public static class PertChartView
	{
		public static void SetLicense(string licenseContent) { LicenseValidator.SetLicense(typeof(Controls.Pert.PertChartView), licenseContent); }
	}

	public static class NetworkDiagramView
	{
		public static void SetLicense(string licenseContent) { LicenseValidator.SetLicense(typeof(Controls.Pert.NetworkDiagramView), licenseContent); }
	}
}
