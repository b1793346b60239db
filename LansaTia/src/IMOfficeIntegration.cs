/*
 * Acts as the COM entry object that clients activate to reach the IM provider, and manages the
 * registry values and process-wide COM state around it. At start, SetupCOM registers the class
 * factory and starts a timer that forces garbage collection, and SetupRegistry advertises this
 * process and makes it the default IM app. CleanupCOM and CleanupRegistry undo this, while
 * RefreshRegistry rewrites values that have drifted. Instances count toward a static lock count
 * through ReferenceCountedObject.
 */
using Microsoft.Office.Uc;
using Microsoft.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace LansaTia
{
	/// <summary>
	/// The Guid fixes the COM class id that clients activate; ClassId holds the same text as a
	/// constant.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[ComSourceInterfaces(typeof(Microsoft.Office.Uc._IUCOfficeIntegrationEvents))]
	[Guid("8B8B8DF0-1BA4-4D99-8184-C653D9B6B158")]
	public class IMOfficeIntegration
		: ReferenceCountedObject,
		  Microsoft.Office.Uc.UCOfficeIntegration,
		  Microsoft.Office.Uc._IUCOfficeIntegrationEvents_Event
	{
		public const string ClassId = "8B8B8DF0-1BA4-4D99-8184-C653D9B6B158";

		/// <summary>
		/// Counts live ReferenceCountedObject instances; it changes only through Interlocked in
		/// Lock and Unlock.
		/// </summary>
		static int lockCount = 0;
		static object syncRoot = new object();

		/// <summary>
		/// Zero means no class factory is registered; CleanupCOM revokes only a nonzero cookie.
		/// </summary>
		static int cookieOfficeIntegration = 0;
		static RegistrationServices regServices = null;

		IMAutomation automation;
		IMClient client;

		/// <summary>
		/// Tracks the latest instance without keeping it alive, so CleanupCOM can raise
		/// OnShuttingDown on it if it still exists.
		/// </summary>
		static WeakReference weakSelf;
		static Timer gcTimer;

		/// <summary>
		/// The base ReferenceCountedObject constructor runs first, so the lock count already
		/// includes this instance. A second instance only logs a warning and then takes over
		/// weakSelf.
		/// </summary>
		public IMOfficeIntegration()
		{
			automation = new IMAutomation();
			client = new IMClient();

			if (weakSelf != null)
			{
				Log.Warning("second instance of IMOfficeIntegration class spawned");
			}

			weakSelf = new WeakReference(this);
		}

		~IMOfficeIntegration()
		{
			// A newer instance that is still alive stays tracked.
			if (weakSelf != null && !weakSelf.IsAlive)
				weakSelf = null;
		}

		public static void SetupCOM()
		{
			Log.Information("setting up COM");
			cookieOfficeIntegration = 0;

			regServices = new RegistrationServices();
			// LocalServer with MultipleUse means one class factory in this process serves every
			// activation. The returned cookie is needed to revoke it in CleanupCOM. Mono has no
			// COM and throws NotImplementedException; the cookie stays 0 and the start goes on.
			// Any other failure ends the start.
			try
			{
				cookieOfficeIntegration = regServices.RegisterTypeForComClients(
					typeof(IMOfficeIntegration),
					RegistrationClassContext.LocalServer,
					RegistrationConnectionType.MultipleUse);
			}
			catch (NotImplementedException e)
			{
				Log.Error("couldn't register COM class factory, exception: {0}", e.Message);
			}

			// Fires GarbageCollect every 5000 ms, the first time after 5000 ms; the Timer is kept
			// in a static field so it is not collected while running.
			gcTimer = new Timer(GarbageCollect, null, 5000, 5000);
		}

		/// <summary>
		/// Raises OnShuttingDown before revoking the class factory and stopping the timer. If the
		/// instance was already collected, Target is null and the call throws; the catch logs this
		/// so cleanup goes on.
		/// </summary>
		public static void CleanupCOM()
		{
			Log.Information("cleaning up COM");
			if (weakSelf != null)
			{
				try
				{
					var im = weakSelf.Target as IMOfficeIntegration;
					Log.Information("raising OnShutdown event");
					im.RaiseOnShuttingDownEvent();
				}
				catch (Exception e)
				{
					Log.Error("couldn't raise im shutdown event, exception: {0}", e.Message);
				}
			}

			if (cookieOfficeIntegration != 0)
			{
				regServices.UnregisterTypeForComClients(cookieOfficeIntegration);
			}

			if (gcTimer != null)
			{
				gcTimer.Dispose();
			}
			gcTimer = null;
		}

		/// <summary>
		/// Writes this process id and UpAndRunning 2 to the provider's key under HKCU\Software\IM
		/// Providers. It then saves the current DefaultIMApp into Settings before overwriting it
		/// with the provider name, so CleanupRegistry can restore it. The name depends on
		/// MsTeams.CheckTeamsCoexist. A failure to open or create a key logs and returns, leaving
		/// the later steps undone.
		/// </summary>
		public static void SetupRegistry()
		{
			Log.Information("setting up registry");

			string name = "TalriraIMIntegration";
			if (MsTeams.CheckTeamsCoexist())
			{
				name = "Teams";
			}
			string keyPath = string.Format("Software\\IM Providers\\{0}", name);

			Log.Information("opening key 'HKCU\\{0}'", keyPath);
			RegistryKey imProvidersKey = null;
			try
			{
				imProvidersKey = Registry.CurrentUser.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
			}
			catch (System.Exception e)
			{
				Log.Error("couldn't access registry key 'HKCU\\{0}', exception: {1}", keyPath, e.Message);
				return;
			}
			// OpenSubKey returns null for a missing key, so the key is created instead.
			if (imProvidersKey == null)
			{
				Log.Information("creating key 'HKCU\\{0}'", keyPath);
				try
				{
					imProvidersKey = Registry.CurrentUser.CreateSubKey(keyPath);
				}
				catch (System.Exception e)
				{
					Log.Error("couldn't create registry key 'HKCU\\{0}', exception: {1}", keyPath, e.Message);
					return;
				}
			}

			Log.Information("settings ProcessId to {0}'", Process.GetCurrentProcess().Id);
			imProvidersKey.SetValue("ProcessId", Process.GetCurrentProcess().Id, RegistryValueKind.DWord);
			imProvidersKey.SetValue("UpAndRunning", 2, RegistryValueKind.DWord);
			imProvidersKey.Close();

			Log.Information("opening key 'HKCU\\Software\\IM Providers'");
			try
			{
				imProvidersKey = Registry.CurrentUser.OpenSubKey("Software\\IM Providers", true);
			}
			catch (System.Exception e)
			{
				Log.Error("couldn't access registry key 'HKCU\\Software\\IM Providers', exception: {0}", e.Message);
				return;
			}
			// Runs before the SetValue below; in the reverse order it would save this provider's
			// own name as the value to restore.
			Settings.Visit((Settings.Data settings) =>
			{
				settings.DefaultIMApp = imProvidersKey.GetValue("DefaultIMApp", "").ToString();
				Log.Information("DefaultIMApp is '{0}'", settings.DefaultIMApp);
			});

			Log.Information("settings DefaulIMApp to '{0}'", name);
			imProvidersKey.SetValue("DefaultIMApp", name, RegistryValueKind.String);
			imProvidersKey.Close();
		}

		/// <summary>
		/// Sets UpAndRunning to 0 in the provider key, then puts back the DefaultIMApp that
		/// SetupRegistry saved. A missing provider key is created just to hold the 0.
		/// </summary>
		public static void CleanupRegistry()
		{
			Log.Information("cleaning up registry");

			string name = "TalriraIMIntegration";
			if (MsTeams.CheckTeamsCoexist())
			{
				name = "Teams";
			}
			string keyPath = string.Format("Software\\IM Providers\\{0}", name);

			Log.Information("opening key 'HKCU\\{0}'", keyPath);
			RegistryKey imProvidersKey = null;
			try
			{
				imProvidersKey = Registry.CurrentUser.OpenSubKey(keyPath, true);
			}
			catch (System.Exception e)
			{
				Log.Error("couldn't access registry key '{0}', exception: {1}", keyPath, e.Message);
				return;
			}
			if (imProvidersKey == null)
			{
				Log.Information("creating key '{0}'", keyPath);
				try
				{
					imProvidersKey = Registry.CurrentUser.CreateSubKey(keyPath);
				}
				catch (System.Exception e)
				{
					Log.Error("couldn't create registry key '{0}', exception: {1}", keyPath, e.Message);
					return;
				}
			}
			imProvidersKey.SetValue("UpAndRunning", 0, RegistryValueKind.DWord);
			imProvidersKey.Close();

			Log.Information("opening key 'HKCU\\Software\\IM Providers'");
			try
			{
				imProvidersKey = Registry.CurrentUser.OpenSubKey("Software\\IM Providers", true);
			}
			catch (System.Exception e)
			{
				Log.Error("couldn't access registry key 'HKCU\\Software\\IM Providers', exception: {0}", e.Message);
				return;
			}
			string defaultIMApp = "";
			Settings.Visit((Settings.Data settings) =>
			{
				defaultIMApp = settings.DefaultIMApp;
			});
			// Restores only when the coexistence check is false at cleanup time; otherwise
			// DefaultIMApp keeps its current value.
			if (!MsTeams.CheckTeamsCoexist())
			{
				Log.Information("restoring DefaultIMApp '{0}'", defaultIMApp);
				imProvidersKey.SetValue("DefaultIMApp", defaultIMApp, RegistryValueKind.String);
			}

			imProvidersKey.Close();
		}

		/// <summary>
		/// Checks the provider values and DefaultIMApp, and writes only those that differ from what
		/// SetupRegistry sets. For example, a ProcessId of 4100 left by an earlier run fails the
		/// check even with UpAndRunning 2, so both values are rewritten for the current process.
		/// </summary>
		public static void RefreshRegistry()
		{
			Log.Verbose("refreshing IM Providers registry");

			bool teamsCoexist = MsTeams.CheckTeamsCoexist();
			RegistryKey imProvidersKey = null;

			string name = "TalriraIMIntegration";
			if (teamsCoexist)
			{
				name = "Teams";
			}
			string keyPath = string.Format("Software\\IM Providers\\{0}", name);

			try
			{
				imProvidersKey = Registry.CurrentUser.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
			}
			catch (System.Exception e)
			{
				Log.Debug("couldn't access registry key 'HKCU\\{0}', exception: {1}", keyPath, e.Message);
				return;
			}
			if (imProvidersKey == null)
			{
				try
				{
					imProvidersKey = Registry.CurrentUser.CreateSubKey(keyPath);
				}
				catch (System.Exception e)
				{
					Log.Error("couldn't create registry key 'HKCU\\{0}', exception: {1}", keyPath, e.Message);
					return;
				}
			}
			int processId = (int)imProvidersKey.GetValue("ProcessId", 0);
			int upAndRunning = (int)imProvidersKey.GetValue("UpAndRunning", 0);
			if (processId != Process.GetCurrentProcess().Id || upAndRunning != 2)
			{
				Log.Information("writing ProcessId to registry");
				imProvidersKey.SetValue("ProcessId", Process.GetCurrentProcess().Id, RegistryValueKind.DWord);
				imProvidersKey.SetValue("UpAndRunning", 2, RegistryValueKind.DWord);
			}
			imProvidersKey.Close();

			try
			{
				// Because the open is inside the try, a missing key yields null, fails at
				// GetValue, and is logged at debug level before returning.
				imProvidersKey = Registry.CurrentUser.OpenSubKey("Software\\IM Providers", true);
				if (imProvidersKey.GetValue("DefaultIMApp", "").ToString() != name)
				{
					Log.Information("setting DefaultIMApp to '{0}'", name);
					imProvidersKey.SetValue("DefaultIMApp", name);
				}
			}
			catch (System.Exception e)
			{
				Log.Debug("couldn't access registry key 'HKCU\\Software\\IM Providers', exception: {0}", e.Message);
				return;
			}
			imProvidersKey.Close();
		}

		/// <summary>
		/// Timer callback. The forced collection lets unreferenced instances be finalized, and
		/// ReferenceCountedObject's finalizer then lowers the lock count.
		/// </summary>
		public static void GarbageCollect(object stateInfo)
		{
			System.GC.Collect();
		}

		#region Overrides

		/// <summary>
		/// Returns the count after the increment; the log shows the value read before it.
		/// </summary>
		public static int Lock()
		{
			Log.Verbose("lock Office integration, {0} references", lockCount);
			return Interlocked.Increment(ref lockCount);
		}

		public static int Unlock()
		{
			// Logs the expected new count and returns the actual count after the decrement.
			Log.Verbose("unlock Office integration, {0} references", lockCount - 1);
			return Interlocked.Decrement(ref lockCount);
		}

		public static int GetLockCount()
		{
			return lockCount;
		}

		public string GetAuthenticationInfo(string version)
		{
			Log.Information("requested im authentication info for version {0}", version);
			if (version == "15.0.0.0")
			{
				return "<authenticationinfo>";
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the same client or automation object built in the constructor on every call; any
		/// other requested interface throws.
		/// </summary>
		public object GetInterface(string version, Microsoft.Office.Uc.OIInterface _interface)
		{
			object result = null;
			switch (_interface)
			{
				case OIInterface.oiInterfaceILyncClient:
					Log.Information("requested im client interface");
					result = client;
					break;
				case OIInterface.oiInterfaceIAutomation:
					Log.Information("requested im automation interface");
					result = automation;
					break;
				default:
					throw new NotImplementedException();
			}

			return result;
		}

		/// <summary>
		/// The version is only logged; every version gets the same single feature flag.
		/// </summary>
		public OIFeature GetSupportedFeatures(string version)
		{
			Log.Information("requested supported im features for version {0}", version);
			return OIFeature.oiFeatureNonBuddyPresence;
		}
		#endregion

		#region _IUCOfficeIntegrationEvents_Event

		public event _IUCOfficeIntegrationEvents_OnShuttingDownEventHandler OnShuttingDown;
		/// <summary>
		/// The null check skips the call when no handler is attached.
		/// </summary>
		internal void RaiseOnShuttingDownEvent()
		{
			if (OnShuttingDown != null)
			{
				OnShuttingDown();
			}
		}
		#endregion
	}
}
