/*
 * Runs the product installation on a background worker as soon as the form is constructed, without
 * showing the form. The worker runs pre-install checks and a services check, backs up the old
 * folders on upgrade, deploys, and rolls back on failure or on request. It leaves a status code in
 * the shared result field, which the completion handler reads on the form's thread to exit with
 * that code or to launch the installed program. SleepAndExit and HideInstallerForm share the
 * static installer mutex and form reference; they close and null the mutex so a later call skips
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using BrilaLix.hyperDroid.Common;
using CodeTitans.JSon;
using BrilaLix.hyperDroid.InstallerUtils;
using Microsoft.Win32;
using System.Drawing;

namespace BrilaLix.hyperDroid.Installer
{
	public class InstallerUi : Form
	{
		/// <summary>
		/// Status code written by BWInstallProductDoWork on the worker thread and read by the
		/// completion handler: 0 is success; otherwise it holds a pre-install check code, the
		/// services check value, a backup or deploy code, or Installer_RolledBackOnRequest.
		/// </summary>
		private int result;

		private const int MARK_ROLLBACK_FAILURE = 0x10000;
		/// <summary>
		/// Decides whether ExitInstaller starts the installed executable; true by default and
		/// overwritten from IsLaunchAppPlayerOnInstallation after a successful install.
		/// </summary>
		static private bool sChkLaunchBrilalix = true;

		private const int SM_CXSCREEN = 0;
		private const int SM_CYSCREEN = 1;

		private const int AW_HOR_POSITIVE = 0x1;
		private const int AW_HOR_NEGATIVE = 0x2;
		private const int AW_VER_POSITIVE = 0x4;
		private const int AW_CENTER = 0x10;
		private const int AW_HIDE = 0x10000;
		private const int AW_ACTIVATE = 0x20000;
		private const int AW_SLIDE = 0x40000;
		private const int AW_BLEND = 0x80000;

		public enum DeviceCap : int
		{
			LOGPIXELSX = 88,
			LOGPIXELSY = 90,
			VERTRES = 10,
			DESKTOPVERTRES = 117
		}
		
		public static int sDpi = 96; // 96 dpi => 1.00 (normal), 120 dpi => 1.25 (large) 192 dpi => 2.00 (x-large)
			
		public static float sScaleMultiplier = 1.0f; //sDpi/96 = 1 for normal, 1.5 for large and so on

		[DllImport("user32.dll")]
		private static extern IntPtr LoadCursorFromFile(string fileName);

		[DllImport("user32.dll")] 
		static extern int GetSystemMetrics(int which); 		

		[DllImport("gdi32.dll", CharSet=CharSet.Auto, SetLastError=true, ExactSpelling=true)] 
		public static extern int GetDeviceCaps(IntPtr hDC, int nIndex);

		[DllImport("user32.dll")]  
		public static extern bool AnimateWindow(IntPtr hwnd, int dwTime, int dwFlags); 

		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
		
		[DllImport("user32.dll", EntryPoint = "SetClassLong")]
		public static extern uint SetClassLongPtr32(HandleRef hWnd, int nIndex, uint dwNewLong); //Used for 32 Bit

		[DllImport("ntdll.dll")]
		private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

		/// <summary>
		/// NtQueryInformationProcess with information class 0 fills this layout; only
		/// InheritedFromUniqueProcessId, the parent's process id, is read.
		/// </summary>
		public struct ParentProcessUtilities
		{
			// These members must match PROCESS_BASIC_INFORMATION
			internal IntPtr Reserved1;
			internal IntPtr PebBaseAddress;
			internal IntPtr Reserved2_0;
			internal IntPtr Reserved2_1;
			internal IntPtr UniqueProcessId;
			internal IntPtr InheritedFromUniqueProcessId;
		}

		public static Cursor ActuallyLoadCursor(String path)
		{
		   return new Cursor(LoadCursorFromFile(path));
		}
		private static Process GetParentProcess()
        {
        	return GetParentProcess(Process.GetCurrentProcess().Handle);
        }
        
        /// <summary>
        /// Returns null when the query's NTSTATUS is nonzero, or when GetProcessById throws
        /// ArgumentException because no running process has the parent id any more.
        /// </summary>
        private static Process GetParentProcess(IntPtr handle)
        {
          ParentProcessUtilities pbi = new ParentProcessUtilities();
          int returnLength;
          int status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
          if (status != 0)
            return null;

          try
          {
            return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
          }
          catch (ArgumentException)
          {
            return null;
          }
        }
		
		//Rearrange value of pixels incase of high dpi systems
		//sScaleMultiplier has value as 1 for normal system and 1.5 for high dpi system
		private static int RearrangePixel(int pixels)
		{
			// Truncates toward zero: with a multiplier of 1.25, 14 pixels gives 17.5 and returns
			// 17.
			return (int)(sScaleMultiplier * pixels);
		}

		public delegate void MessageAction();
		public static object sSingleAction = new object();
		public static Mutex sInstallerLock;
		public static string sProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		public static string sSetupDir = Path.Combine(sProgramData, "BrilaLixSetup");
		public static string sImageDir = Path.Combine(sSetupDir, "Images");

        public static InstallerUi sThisForm = null;
        public static string sSetupFilePath;
        private string vmName = "Android";

		private InstallerProperties installerProperties;
		private string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

		BackgroundWorker bwInstallProduct;

		static private FontFamily sFontFamily;

		private const int campaignNameLength = 32;

		/// <summary>
		/// Starts the install at once on a thread-pool thread; the rest of the run happens in the
		/// worker's DoWork and RunWorkerCompleted handlers.
		/// </summary>
		public InstallerUi(InstallerProperties installerProperties)
		{
			Logger.Info("oem name : " + Oem.Instance.OEM);
			this.installerProperties = installerProperties;

            InitializeBackgroundWorker();
            Logger.Info("Not showing UI, starting installation");
            bwInstallProduct.RunWorkerAsync();
		}

		/// <summary>
		/// Sizes are in pixels scaled by RearrangePixel; if building the font from sFontFamily
		/// throws, the control's current font name is used at the same scaled size.
		/// </summary>
		private void SetFont(Control control, int pixelSize)
		{
			try
			{
				control.Font = new Font(sFontFamily, RearrangePixel(pixelSize), FontStyle.Regular, GraphicsUnit.Pixel, 0);
			}
			catch
			{
				control.Font = new Font(control.Font.Name, RearrangePixel(pixelSize), FontStyle.Regular, GraphicsUnit.Pixel, 0);
			}
		}

        //Closing the form
        private void ClosingForm(object o, FormClosingEventArgs e)
        {
			// Any close of the form ends the process with -2, releasing the installer mutex first
			// through SleepAndExit.
			SleepAndExit(-2);
        }

        private void HandleLinkClick(object sender, LinkLabelLinkClickedEventArgs e)
        {
			Logger.Info("HandleLinkClick");
            string link = e.Link.LinkData as string;
            System.Diagnostics.Process.Start(link);
        }
        
		private void LaunchBrilaLix()
		{
			Logger.Info("Launching BrilaLix");
			string fileToLaunch = Path.Combine(installerProperties.InstallDir, "BrilaLix.exe");
			Logger.Info("BrilaLix path is {0}", fileToLaunch);
			// If Process.Start throws, the exception leaves this method and the Exit call below is
			// not reached.
			Process.Start(fileToLaunch);
			Environment.Exit(0);
		}

		// On clicking exit button
		private void ExitInstaller(object sender, EventArgs e)
		{
			// Launching exits with code 0; otherwise the process exits with the stored result.
			if (sChkLaunchBrilalix == true)
			{
                LaunchBrilaLix();
			}
			else
			{
                Logger.Info("Not starting brilalix");
				SleepAndExit(result);
			}
		}

		//Disable close button
		private void DisableCloseButton()
		{
			Logger.Info ("DisableCloseButton Start");
			// Adds the no-close bit (0x200) to the class style taken from CreateParams and writes
			// it with GCL_STYLE (-26); because it sets the class style, the change applies to the
			// window class, not only to this window.
			HandleRef  thisForm = new HandleRef(null,this.Handle);
			CreateParams cp = CreateParams;
			int v = cp.ClassStyle|CP_NOCLOSE_BUTTON;
			IntPtr val = new System.IntPtr(v);
			SetClassLong(thisForm, GCL_STYLE, val);
		}

		//Enable close button
		private void EnableCloseButton()
		{
			Logger.Info ("EnableCloseButton Start");
			HandleRef  thisForm = new HandleRef(null,this.Handle);
			// Writes the class style from CreateParams back without the no-close bit.
			CreateParams cp = CreateParams;
			int v = cp.ClassStyle;
			IntPtr val = new System.IntPtr(v);
			SetClassLong(thisForm, GCL_STYLE, val);
		}

		private const int CP_NOCLOSE_BUTTON = 0x200;
		private const int GCL_STYLE = -26;
		
		IntPtr SetClassLong(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
		{
			// Goes through the 32-bit SetClassLong entry point, so the new style is narrowed to 32
			// bits and the previous value is returned widened back to an IntPtr.
			return new IntPtr((long)SetClassLongPtr32(hWnd, nIndex, (uint)dwNewLong.ToInt32()));
		}

		private void InitializeBackgroundWorker()
		{
			bwInstallProduct = new BackgroundWorker();
			bwInstallProduct.DoWork += new DoWorkEventHandler(BWInstallProductDoWork);
			bwInstallProduct.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BWInstallProductRunWorkerCompleted);
			bwInstallProduct.ProgressChanged += new ProgressChangedEventHandler(BWInstallProductProgressChanged);
			// Must be true, because the install steps call ReportProgress on this worker and the
			// worker throws InvalidOperationException otherwise.
			bwInstallProduct.WorkerReportsProgress = true;
		}

		void BWInstallProductProgressChanged(object sender, ProgressChangedEventArgs e)
		{
            // Progress is only logged; UserState is the stage name string passed with each
            // ReportProgress call.
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
				Logger.Info("Updating progress with data {0} and {1}", e.ProgressPercentage, e.UserState.ToString());
            }
		}

		void BWInstallProductRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
            // Error is set when DoWork threw; the failure is reported with code -23 and the
            // process exits with -23.
            if (e.Error != null)
            {
				Logger.Error("Got exception in background worker:{0}", e.Error.ToString());
				
				InstallationalStats.ReportFailure(-23, installerProperties, vmName);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    HideInstallerForm();
                    MessageBox.Show("Failed to install BrilaLix. error: " + e.Error.Message);
                }
				Environment.Exit(-23);
            }

            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                //Enable Close Button
                EnableCloseButton();
            }
            if (result == 0)
            {
                try 
                {
                	// A failure to write the ID key is logged and ignored, so a successful install
                	// still goes on to launch or exit.
                	SetGenerateIDKey();
                }
                catch(Exception ex)
                {
                	Logger.Error("Exception in SetGenerateIDKey: " + ex.ToString());
                }
                Logger.Info("Installation successfully completed");
                sChkLaunchBrilalix = installerProperties.IsLaunchAppPlayerOnInstallation;
                ExitInstaller(this, EventArgs.Empty);
            }
            else if ( result != 0)
            {
				Logger.Info("Pre-install checks failed");
				Environment.Exit(result);
            }
			else
            {
				Logger.Error("Installation returned with error {0}", result);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
				    return;
                }
				Environment.Exit(-100);
			}
		}

		/// <summary>
		/// Hides and disables the form and releases the mutex but does not exit; each step is
		/// skipped when its field is already null.
		/// </summary>
		public static void HideInstallerForm()
		{
			Logger.Info("HideInstallationForm start");

            if(sInstallerLock != null)
			{
				sInstallerLock.Close();
				sInstallerLock = null;
			}

			if (sThisForm != null)
			{
				sThisForm.Visible = false;
				sThisForm.Enabled = false;
			}
		}	

		/// <summary>
		/// Writes 1 or 0 as UpdatedVersion on the registry keys of the VM named by vmName,
		/// following GenerateID.
		/// </summary>
		private void SetGenerateIDKey()
		{
            if (installerProperties.GenerateID)
            {
                RegistryManager.Instance.mVmKeys[vmName].UpdatedVersion = 1;
            }
            else
            {
                RegistryManager.Instance.mVmKeys[vmName].UpdatedVersion = 0;
            }
		}

		/// <summary>
		/// Requests an installer config tagged with the installer's exe name and expects JSON with
		/// "success" and "url"; "success" is compared without case. The culture name is appended as
		/// a lang query value, e.g. en-US gives "...?lang=en-US". A network, parse or missing-key
		/// exception is logged and WelcomePageUrl is left unchanged.
		/// </summary>
		private void SetWelcomePage()
		{
            try 
            {
	            string url = string.Format("{0}/api/installerconfig?tag={1}", Strings.ChannelsUrl, installerProperties.InstallerExeName);
				string response = Common.HTTP.Client.Get(url, null, false, vmName);
	            Logger.Info("Response string from cloud : " + response);
	            
	            JSonReader reader = new JSonReader();
	    		IJSonObject obj = reader.ReadAsJSonObject(response);

	    		string success = obj["success"].StringValue.Trim();
	    		if (String.Compare(success, "true", true) == 0) 
	    		{
	    			string uri = obj["url"].StringValue.Trim();
	    			string langCode = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
	    			uri = string.Format("{0}?lang={1}", uri, langCode);
	    			
	    			RegistryManager.Instance.WelcomePageUrl = uri;
				}          
			}
			catch (Exception ex) 
            {
				Logger.Error("An error occured. Err " + ex.ToString());
            }
		}

		private void BWInstallProductDoWork(object sender, DoWorkEventArgs e)
		{
			bwInstallProduct.ReportProgress(5, InstallerStages.PreInstallChecks.ToString());
			PreInstallChecks preInstallChecks = new PreInstallChecks(installerProperties, installerProperties.InstallDir, installerProperties.DataDir);
			int preInstallCheckResult = preInstallChecks.PerformPreInstallChecks(installerProperties.IsStartedByClient);

			Logger.Info("The Pre-Install check results are {0}", preInstallCheckResult);
			installerProperties.PreInstallCheckResults = preInstallCheckResult;

			// A failing pre-install check ends the work here without backup, deployment or
			// rollback; the message box text is looked up by the InstallerCodes name of the
			// result.
			if (preInstallCheckResult != 0)
			{
				Logger.Info("PreInstall Checks Failed");
				InstallationalStats.ReportFailure(preInstallCheckResult, installerProperties, vmName);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    String dispMsg = Locale.Strings.GetLocalizedString(Enum.GetName(typeof(InstallerCodes), preInstallCheckResult));
                    MessageBox.Show(dispMsg, "BrilaLix PreInstall Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
				result = preInstallCheckResult;
				return;
			}

			// A nonzero services check result also returns before any changes, so no rollback
			// runs.
			result = (int)BrilalixServices.CheckForBrilaLixServicesMarkForDeletion();
			if (result != 0) 
			{
				return;
			}

			if (installerProperties.IsUpgradeScenario)   
			{
				Logger.Info("This is upgrade scenario, We will First try to back up data");
				// Trailing backslashes are trimmed so the suffix lands on the folder name:
				// "C:\Dir\" becomes "C:\Dir.old".
				installerProperties.BackupInstallDir = string.Format("{0}.old", installerProperties.InstallDir.TrimEnd('\\'));
				installerProperties.BackupDataDir = string.Format("{0}.old", installerProperties.DataDir.TrimEnd('\\'));

				CreateBackup createBackup = new CreateBackup(bwInstallProduct, installerProperties);
				result = createBackup.CreateProductBackUp();
			}
			if (result == 0)
			{
				bwInstallProduct.ReportProgress(5, InstallerStages.PreInstallChecks.ToString());
				DeployProduct deployProduct = new DeployProduct(bwInstallProduct, installerProperties);
				result = deployProduct.StartDeployment();
				// The .old backups are deleted only after deployment succeeded on an upgrade; on
				// failure they stay in place for RollBackUpgrade.
				if (result == 0 && installerProperties.IsUpgradeScenario)
				{
					InstallerUtils.InstallerUtils.DeleteBackUpPostUpgrade(installerProperties.BackupInstallDir, installerProperties.BackupDataDir, RegistryManager.Instance.BaseKeyPath);
				}
			}
			else
			{
				Logger.Error("Create Back up for upgrade result is {0}, rolling back changes if any", result);
			}

			// A rollback also runs after success when the dummy rollback flag or the
			// ForcedRollback registry value is set. A failed rollback is only logged. A zero
			// result is replaced with Installer_RolledBackOnRequest so the completion handler
			// exits with it instead of launching.
			if (result != 0 || installerProperties.IsDummyRollBackScenario || CheckForcedRollback())
			{
				RollBack rollBack = new RollBack(bwInstallProduct, installerProperties);
				if (!(installerProperties.IsUpgradeScenario ? rollBack.RollBackUpgrade() : rollBack.RollBackFreshInstall()))
				{
					Logger.Error("Rollback failed");
				}
				if (result == 0)
				{
					result = (int)InstallerCodes.Installer_RolledBackOnRequest;
				}
			}
		}

		/// <summary>
		/// A DWORD ForcedRollback of 1 returns true; if the value cannot be cast to int, it is read
		/// as a string and "1" returns true. When the key is absent, the reads throw and the outer
		/// catch returns false.
		/// </summary>
		private bool CheckForcedRollback()
		{
			Logger.Info("Checking for forced rollback");
			try
			{
				using (var key = Registry.CurrentUser.OpenSubKey(@"BrilaLix")) 
				{
					try
					{
						int val = (int)key.GetValue("ForcedRollback", 0);
						if(val == 1)
						{
							return true;
						}
					}
					catch
					{
						Logger.Info("forced rollback is not a dword");
						string val = (string)key.GetValue("ForcedRollback", "0");
						if(val.Equals("1"))
						{
							return true;
						}
					}
                }
			}
			catch(Exception e)
			{
                 Logger.Error("Failed to check for forced rollback registry registy... Err : " + e.ToString());
                 return false;
			}

			return false;
		}

		/// <summary>
		/// Hide the form, release the installer lock and exit the installer
		/// </summary>
		public static void SleepAndExit(int errorCode)
		{
            // Exit ends the process, so nothing queued on the form's thread runs after this call.
            Logger.Info("In SleepAndExit with " + errorCode);
			if(sInstallerLock != null)
			{
				sInstallerLock.Close();
				sInstallerLock = null;
			}

			if (sThisForm != null)
			{
				sThisForm.Visible = false;
				sThisForm.Enabled = false;
			}
			Environment.Exit(errorCode);
		}

	}
}
