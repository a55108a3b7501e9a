/*
 * Loads two embedded TrueType fonts and applies them across the form's labels. SetFonts first
 * makes sure both font files exist under the user's application data folder, writing them from the
 * project resources when needed. It then registers each file with its own collection, PFC_CA or
 * PFC_QD, and gives every label a new Font built from a family index in one of those collections
 * at a fixed point size. Any failure stops the assignments where they are and shows one
 * informational message instead of throwing.
 */
using GarteNix.Properties;

namespace GarteNix
{
    public partial class BratalixMain : Form
	{
		/// <summary>
		/// Expects PFC_CA, PFC_QD and every named label to exist already; a null reference here
		/// surfaces only through the catch below.
		/// </summary>
		private void SetFonts()
		{
			try
			{
				// The test is an OR, so if just one file is missing both are written again;
				// File.WriteAllBytes replaces an existing file rather than appending to it.
				if (!File.Exists(Application.UserAppDataPath + "\\Comfortaa_Font.ttf") || !File.Exists(Application.UserAppDataPath + "\\Quicksand_Font.ttf"))
				{
					File.WriteAllBytes(Application.UserAppDataPath + "\\Comfortaa_Font.ttf", Resources.Comfortaa_Font);
					File.WriteAllBytes(Application.UserAppDataPath + "\\Quicksand_Font.ttf", Resources.Quicksand_Font);
				}
				// Registration has to follow the writes above because AddFontFile reads the file
				// from disk, and the families loaded here are what every index lookup below
				// depends on.
				PFC_CA.AddFontFile(Application.UserAppDataPath + "\\Comfortaa_Font.ttf");
				PFC_QD.AddFontFile(Application.UserAppDataPath + "\\Quicksand_Font.ttf");
				// Families is indexed by position: PFC_CA is read at indexes 0 and 2 and PFC_QD at
				// 0, 2 and 3, so each collection must expose enough families for those slots or an
				// out-of-range exception ends the method early.
				labelBratalix.Font = new Font(PFC_CA.Families[0], 15.75F, FontStyle.Bold);
				labelStart.Font = new Font(PFC_CA.Families[0], 15F);
				labelScan.Font = new Font(PFC_CA.Families[0], 15F);
				labelSettings.Font = new Font(PFC_CA.Families[0], 15F);
				labelClose.Font = new Font(PFC_CA.Families[0], 15F);
				// Large counter figures use PFC_QD index 3 at 20.25 points, while their captions
				// use index 2 at 12 points.
				labelCountScanTotal.Font = new Font(PFC_QD.Families[3], 20.25F);
				labelCountScanStr.Font = new Font(PFC_QD.Families[2], 12F);
				labelCountDetectionTotal.Font = new Font(PFC_QD.Families[3], 20.25F);
				labelCountDetectionStr.Font = new Font(PFC_QD.Families[2], 12F);
				labelShowProc.Font = new Font(PFC_QD.Families[2], 10F);
				labelScanUnknown.Font = new Font(PFC_QD.Families[2], 10F);
				labelMonitor.Font = new Font(PFC_QD.Families[2], 12F);
				// labelLive is the only label that reads PFC_CA index 2, here at a small 7 points.
				labelLive.Font = new Font(PFC_CA.Families[2], 7F);
				labelSafeProc.Font = new Font(PFC_QD.Families[0], 12F);
				labelNewProc.Font = new Font(PFC_QD.Families[0], 12F);
				labelDangerousProc.Font = new Font(PFC_QD.Families[0], 12F);
				labelSafeProcCount.Font = new Font(PFC_QD.Families[2], 12F);
				labelNewProcCount.Font = new Font(PFC_QD.Families[2], 12F);
				labelDangerousProcCount.Font = new Font(PFC_QD.Families[2], 12F);
				labelButtonScanLeft.Font = new Font(PFC_CA.Families[0], 12F);
				labelButtonScanMiddle.Font = new Font(PFC_CA.Families[0], 12F);
				labelButtonScanRight.Font = new Font(PFC_CA.Families[0], 12F);
				// Each scan option card repeats one pattern: title at 15, two captions at 8, a
				// headline figure at 21 from PFC_QD index 3, and a 12 point line.
				labelScanRecommended.Font = new Font(PFC_CA.Families[0], 15F);
				labelScanRecommended2.Font = new Font(PFC_CA.Families[0], 8F);
				labelScanRecommended3.Font = new Font(PFC_QD.Families[3], 21F);
				labelScanRecommended4.Font = new Font(PFC_CA.Families[0], 12F);
				labelScanRecommended5.Font = new Font(PFC_CA.Families[0], 8F);
				labelScanProcesses.Font = new Font(PFC_CA.Families[0], 15F);
				labelScanProcesses2.Font = new Font(PFC_CA.Families[0], 8F);
				labelScanProcesses3.Font = new Font(PFC_QD.Families[3], 21F);
				labelScanProcesses4.Font = new Font(PFC_CA.Families[0], 12F);
				labelScanProcesses5.Font = new Font(PFC_CA.Families[0], 8F);
				labelScanCustom.Font = new Font(PFC_CA.Families[0], 15F);
				labelScanCustom2.Font = new Font(PFC_CA.Families[0], 8F);
				labelScanCustom3.Font = new Font(PFC_QD.Families[3], 21F);
				labelScanCustom4.Font = new Font(PFC_CA.Families[0], 12F);
				labelScanCustom5.Font = new Font(PFC_CA.Families[0], 8F);
				labelButtonScanLeftReview.Font = new Font(PFC_CA.Families[0], 12F);
				labelButtonScanMiddleReview.Font = new Font(PFC_CA.Families[0], 12F);
				labelButtonScanRightReview.Font = new Font(PFC_CA.Families[0], 12F);
				// Settings tiles also repeat a pattern, all from PFC_QD index 2: title at 15,
				// description at 10 and a large 30 point element.
				labelSetMenu.Font = new Font(PFC_QD.Families[2], 15F);
				labelSetMenu2.Font = new Font(PFC_QD.Families[2], 10F);
				labelSetMenu3.Font = new Font(PFC_QD.Families[2], 30F);
				labelSetStartup.Font = new Font(PFC_QD.Families[2], 15F);
				labelSetStartup2.Font = new Font(PFC_QD.Families[2], 10F);
				labelSetStartup3.Font = new Font(PFC_QD.Families[2], 30F);
				labelSetSelection.Font = new Font(PFC_QD.Families[2], 15F);
				labelSetSelection2.Font = new Font(PFC_QD.Families[2], 10F);
				labelSetSelection3.Font = new Font(PFC_QD.Families[2], 30F);
				labelFetchOldReport.Font = new Font(PFC_QD.Families[2], 15F);
				labelFetchOldReport2.Font = new Font(PFC_QD.Families[2], 10F);
				labelFetchOldReport3.Font = new Font(PFC_QD.Families[2], 30F);
				labelButtonAPI.Font = new Font(PFC_QD.Families[2], 11F);
				labelButtonDonate.Font = new Font(PFC_QD.Families[2], 11F);
				labelButtonViewFiles.Font = new Font(PFC_QD.Families[2], 11F);
				labelButtonViewTrustedFiles.Font = new Font(PFC_QD.Families[2], 11F);
				labelButtonViewHistory.Font = new Font(PFC_QD.Families[2], 11F);
				labelDetections.Font = new Font(PFC_CA.Families[0], 22F);
				labelDetectionName.Font = new Font(PFC_QD.Families[2], 12F);
				labelDetectionName2.Font = new Font(PFC_QD.Families[2], 17F);
				labelDetectionBy.Font = new Font(PFC_QD.Families[2], 12F);
				labelDetectionBy2.Font = new Font(PFC_QD.Families[2], 17F);
				labelDetectionLast.Font = new Font(PFC_QD.Families[2], 12F);
				labelDetectionLast2.Font = new Font(PFC_QD.Families[2], 17F);
				labelTrustFile.Font = new Font(PFC_QD.Families[2], 12F);
				labelDismissFile.Font = new Font(PFC_QD.Families[2], 12F);
				labelShowFile.Font = new Font(PFC_QD.Families[2], 12F);
				labelProcLeft.Font = new Font(PFC_CA.Families[0], 22F);
				labelProcName.Font = new Font(PFC_QD.Families[2], 12F);
				labelProcName2.Font = new Font(PFC_QD.Families[2], 17F);
				labelProcResults.Font = new Font(PFC_QD.Families[2], 12F);
				labelProcResults2.Font = new Font(PFC_QD.Families[2], 17F);
				labelRunningTime.Font = new Font(PFC_QD.Families[2], 12F);
				labelRunningTime2.Font = new Font(PFC_QD.Families[2], 17F);
				labelTrustProc.Font = new Font(PFC_QD.Families[2], 12F);
				labelDismissProc.Font = new Font(PFC_QD.Families[2], 12F);
				labelShowProcPath.Font = new Font(PFC_QD.Families[2], 12F);
				labelScanProcMon.Font = new Font(PFC_QD.Families[2], 12F);
				labelNoDetections.Font = new Font(PFC_CA.Families[0], 22F);
				labelScannedFiles.Font = new Font(PFC_QD.Families[2], 12F);
				labelScannedFiles2.Font = new Font(PFC_QD.Families[2], 17F);
				labelDuration.Font = new Font(PFC_QD.Families[2], 12F);
				labelDuration2.Font = new Font(PFC_QD.Families[2], 17F);
				labelNewUploaded.Font = new Font(PFC_QD.Families[2], 12F);
				labelNewUploaded2.Font = new Font(PFC_QD.Families[2], 17F);
			}
			catch
			{
				// Reached on any exception, such as a file write error or an index beyond the
				// families loaded; labels assigned before the failure keep their new fonts, the
				// rest keep their previous ones, and the method returns normally.
				MessageBox.Show("Cannot set custom fonts", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
	}
}
