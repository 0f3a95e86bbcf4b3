/*
 * Runs a background app-service module that boosts the foreground app's network priority, but only
 * when the stored driver version matches and a device feature byte exists. At startup it asks the
 * app for the current mode, initializes the booster helper, and starts a monitor thread that
 * reports the foreground window name every cycle. Encrypted requests from the app arrive through
 * ReceivedRequestHandler and are routed to icon export, mode change, handover and admin-check
 * commands. The mode, init flag, handover flag and polling period are shared under
 * _lockCurrentMode, and the connection status under _lockConnectionResult. Session and power
 * events pause or resume the monitor loop through a manual reset event.
 */
#region Using Directives

using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonHelper.HighlightByNotification;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonDataLoader;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.AppData.HighlightRecord;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonLib.Notification;
using MIRIVO.Cross.Logging;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.NetworkBoosterSDK;
using Ixvevo.Bridge.Client.SDKs.NetworkBoosterSDK.JsonObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

#endregion

namespace MIRIVO.Bg.NetworkBooster
{
	public class Entry : BaseEntry, IBackgroundAppService
	{
		private const string _autoHighPriorityProcessNamePath = "MIRIVO.Cross.CommonDataLoader.NetworkBooster.AutoHighPriorityProcessName.json";
		/// <summary>
		/// Set from the app's reply at startup, by SetModeRequest and after network changes; the
		/// monitor loop only acts while it is Auto.
		/// </summary>
		private NetworkBoosterMode _currentMode;
		/// <summary>
		/// Created signaled, and only once both the driver and feature checks pass; the monitor
		/// loop blocks on it, so while it is reset (lock, logout, suspend) nothing is sent.
		/// </summary>
		private readonly ManualResetEvent _setTopPrioritySignal;
		/// <summary>
		/// True: this module calls SetTopProcess itself whenever the foreground app changes. False:
		/// it forwards the foreground name to the app every cycle. Switched by
		/// HandOverToBackgroundCommand.
		/// </summary>
		private bool _backgroundDoTheGetAppListJob = true;
		/// <summary>
		/// Name last passed to SetTopProcess; it starts empty, so the first non-empty window name
		/// detected always triggers an update.
		/// </summary>
		private string _lastForegroundAppName = string.Empty;
		private Thread _networkBoosterFocusWindowMonitorThread;
		private readonly object _lockCurrentMode = new object();
		private readonly object _lockConnectionResult = new object();
		/// <summary>
		/// True only after NetworkBoosterHelper.Initial returned 0; HsaExceptionHandler clears it
		/// so that the next init check tries again.
		/// </summary>
		private bool _initNetworkBooster;

		/// <summary>
		/// Bound in milliseconds for the bounded Wait calls and for the SetTopProcess race.
		/// </summary>
		private const int _taskTimeout = 3000;
		/// <summary>
		/// Sleep between monitor cycles; 3000 ms until the app takes over with a "False" handover,
		/// then 1000 ms.
		/// </summary>
		private int _updateInfoDuration = _updateInfoDurationForBackground;
		private const int _updateInfoDurationForForeground = 1000;
		private const int _updateInfoDurationForBackground = 3000;
		/// <summary>
		/// Extra pause in milliseconds after a monitor cycle throws, added before the normal cycle
		/// sleep.
		/// </summary>
		private const int _reconnectionWaitTime = 10000;
		private readonly List<Platform> xtuPlatformList = new List<Platform>() { Platform.Pheonix, Platform.HP, Platform.IT5A, Platform.WS1A };
		private readonly CrossModulesObserver _obs;

		private readonly HighlightByNotificationHelper _highlightNotification;
		private readonly bool _isRealtekDriverMatched;

		/// <summary>
		/// Both handlers are registered and the connection status is copied before the early
		/// returns, so icon and authority requests are still answered when the booster itself is
		/// unsupported.
		/// </summary>
		public Entry(object initObj)
			: base(initObj)
		{
			BgLoggingHelper.Log("MIRIVO.Bg.NetworkBooster loading", LoggingLevel.Information);
			_obs = CrossModulesObserver.GetInstance();
			// An exact string comparison against the stored version; a mismatch returns before the
			// signal or the monitor thread is created.
			_isRealtekDriverMatched = MatchedDriver("3.13.0727.2022");
			BgLoggingHelper.Log($"matched ver={_isRealtekDriverMatched}", LoggingLevel.Information);
			_connection.AddCloseConnectionHandler(ConnectionCloseHandler);
			_connection.AddRequestHandler(ReceivedRequestHandler);
			_connectionStatus = _connection.ConnectionStatus;
			if (!_isRealtekDriverMatched)
			{
				return;
			}

			if (!GetDeviceFeatureHelper.FeatureByteExist(_networkBoosterFeatureByte))
			{
				BgLoggingHelper.Log(
					biMessageKey: "MIRIVO.Bg.NetworkBooster invalid feature byte",
					LoggingLevel.Error);
				return;
			}

			BgLoggingHelper.Log(
					biMessageKey: "MIRIVO.Bg.NetworkBooster valid feature byte",
					LoggingLevel.Information);

			// Starts signaled so the monitor loop runs as soon as the thread starts.
			_setTopPrioritySignal = new ManualResetEvent(true);
			try
			{
				// The auto-high-priority process list is read from an embedded JSON resource and
				// handed to the helper before any init.
				NetworkBoosterHelper.SetAutoHighPriorityProcesses(JsonHelper.JsonLoader<List<string>>(_autoHighPriorityProcessNamePath));

				// The constructor blocks on Wait until this finishes, so _currentMode is set
				// before the monitor thread starts. When the mode is Off, init is skipped and the
				// flag stays false, leaving later commands or the monitor loop to init lazily.
				// Exceptions are caught inside the task, so Wait does not rethrow them.
				Task.Run(async () =>
				{
					try
					{
						_currentMode = await QueryNetworkBoosterMode();
						if (_currentMode != NetworkBoosterMode.Off)
						{
							var initRes = await NetworkBoosterHelper.Initial();
							BgLoggingHelper.Log($"MIRIVO.Bg.NetworkBooster initRes= {initRes}", LoggingLevel.Information);
							_initNetworkBooster = initRes == 0;
							if (_initNetworkBooster)
							{
								await NetworkBoosterHelper.GetAppList(
									mode: (int)_currentMode);
							}
						}
					}
					catch (HsaClientException hsaEx)
					{
						HsaExceptionHandler(hsaEx);
					}
					catch (Exception ex)
					{
						BgLoggingHelper.Log(
							$"{ex}",
							LoggingLevel.Verbose);
					}
				}).Wait();
				// The thread starts whatever the init outcome, because the loop retries init when
				// the foreground app changes.
				var appDetect = new ForegroundAppDetect();
				StartMonitorThread(appDetect);
				

				BgLoggingHelper.Log(
					biMessageKey: "MIRIVO.Bg.NetworkBooster loaded",
					LoggingLevel.Information);
				// The promotion timer is only wired when both checks allow it; otherwise
				// _highlightNotification stays null and NotificationTimerElapsed is never
				// attached.
				if (HighlightRecordHelper.ShouldTheFeatureBePromoted(FeatureName.NetworkBooster) &&
				HighlightByNotificationHelper.AbleToPromoteByNotification(FeatureName.NetworkBooster))
				{
					BgLoggingHelper.Log(
						"MIRIVO.Bg.NetworkBooster.Entry set a HighlightByNotificationHelper",
						LoggingLevel.Critical);

					_highlightNotification = new HighlightByNotificationHelper();
					_highlightNotification.SetToastNotificationTimer(NotificationTimerElapsed);
				}
			}
			catch (HsaClientException hsaEx)
			{
				HsaExceptionHandler(hsaEx);
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log(
					$"MIRIVO.Bg.NetworkBooster.Entry get exception {ex}",
					LoggingLevel.Critical);
			}

		}

		// Monitor thread is responsible for sending which is the foreground app to NetworkBooster service
		private void StartMonitorThread(ForegroundAppDetect appDetect)
		{
			try
			{
				// The null check means repeated calls start at most one monitor thread.
				if (_networkBoosterFocusWindowMonitorThread == null)
				{
					_networkBoosterFocusWindowMonitorThread = new Thread(SendTopProiority);
					// Marked as a background thread so it does not keep the process alive on exit.
					_networkBoosterFocusWindowMonitorThread.IsBackground = true;
					_networkBoosterFocusWindowMonitorThread.Start(appDetect);
				}
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"MIRIVO.Bg.NetworkBooster..StartMonitorThread got excetion {e.Message}",
					LoggingLevel.Verbose);
			}
		}

		/// <summary>
		/// Any exception from stopping the thread is logged at Critical and not rethrown.
		/// </summary>
		public void StopMonitorThread()
		{
			try
			{
				BgLoggingHelper.Log(
					biMessageKey: "NetworkBoosterMonitorThreadStop",
					LoggingLevel.Verbose);
				if (_networkBoosterFocusWindowMonitorThread != null)
				{
					_networkBoosterFocusWindowMonitorThread.Abort();
				}
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"NetworkBoosterMonitorThreadStop error {e.Message}",
					LoggingLevel.Critical);
			}
		}

		/// <summary>
		/// The loop is stopped before the handlers are removed, and base.Terminated runs last.
		/// </summary>
		public override void Terminated()
		{
			try
			{
				StopMonitorThread();
				_connection.RemoveCloseConnectionHandler(ConnectionCloseHandler);
				_connection.RemoveRequestHandler(ReceivedRequestHandler);
				base.Terminated();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"network booster Terminated, got exception {e}",
					LoggingLevel.Information);
			}
		}

		public override void UserLogon()
		{
			try
			{
				// Releases the monitor loop blocked in WaitOne; UserUnlock and PowerResume do the
				// same.
				_setTopPrioritySignal.Set();
				base.UserLogon();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"network booster UserLogon, got exception {e}",
					LoggingLevel.Information);
			}
		}

		public override void UserUnlock()
		{
			try
			{
				_setTopPrioritySignal.Set();
				base.UserUnlock();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"network booster UserLogon, got exception {e}",
					LoggingLevel.Information);
			}
		}

		public override void PowerResume()
		{
			try
			{
				_setTopPrioritySignal.Set();
				base.PowerResume();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"network booster UserLogon, got exception {e}",
					LoggingLevel.Information);
			}
		}

		/// <summary>
		/// base.UserLogout sits outside the try, so it runs even if Reset throws.
		/// </summary>
		public override void UserLogout()
		{
			try
			{
				_setTopPrioritySignal.Reset();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"network booster UserLogon, got exception {e}",
					LoggingLevel.Information);
			}

			base.UserLogout();
		}

		public override void UserLock()
		{
			try
			{
				_setTopPrioritySignal.Reset();
				base.UserLock();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"network booster UserLogon, got exception {e}",
					LoggingLevel.Information);
			}
		}

		public override void PowerSuspend()
		{
			try
			{
				_setTopPrioritySignal.Reset();
				base.PowerSuspend();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"network booster UserLogon, got exception {e}",
					LoggingLevel.Information);
			}
		}

		/// <summary>
		/// Acts only when the stored mode string is "Custom" and MultiForceWasOn is set. It shows a
		/// toast unless the user opted out, tells the app, re-inits when needed, then re-reads the
		/// mode. Both blocking waits finish before base.NetworkChanged runs.
		/// </summary>
		public override void NetworkChanged()
		{
			BgLoggingHelper.Log(
				biMessageKey: "Network status changed",
				LoggingLevel.Verbose);
			try
			{
				if (NetworkBoosterStorageDataHelper.NetworkBoosterMode == NetworkBoosterMode.Custom.ToString() && NetworkBoosterStorageDataHelper.MultiForceWasOn)
				{
					if (!NetworkBoosterStorageDataHelper.DontShowToastAgain)
					{
						// Earlier plugin toasts are cleared first, so only the new one remains in
						// the history.
						ToastNotificationHelper.RemoveToastNotificationHistory(ToastNotificationGroupName.Plugin);
						var resLoader = new ResourceLoader();
						var resMapPath = "MirivoBackgroundTask\\PowerStatusChanged";
						var toastMessageContextUri = new Uri("ms-appx:///MirivoBackgroundTask/Resources/NetworkStatusChanged");
						var message = resLoader.GetStringForUri(toastMessageContextUri);
						var resCxt = new Windows.ApplicationModel.Resources.Core.ResourceContext();
						var resMap = Windows.ApplicationModel.Resources.Core.ResourceManager.Current.MainResourceMap.GetSubtree(resMapPath);
						var btn1Content = resMap.GetValue("Option3", resCxt).ValueAsString;
						var btn2Content = resMap.GetValue("Option2", resCxt).ValueAsString;
						var notInterestedContent = resMap.GetValue("Option1", resCxt).ValueAsString;
						ToastNotificationHelper.CreateAndShowDropDownListAnd1BtnToastNotificationPlus(ToastNotificationLaunchId.PowerOptimization, message, ToastNotificationSelectionBox.NetworkBooster, btn1Content, btn2Content, ToastNotificationCommands.Btn3Clicked, ToastNotificationCommands.Btn2Clicked, notInterestedContent, ToastNotificationCommands.NotInterested, DateTime.Now.AddHours(1), ToastNotificationGroupName.Plugin);
					}
					// Blocks until the app-service message has been sent; the reply is not read.
					_connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("NetworkBooster.NetworkStatusChanged", "NetworkBooster.NetworkStatusChanged", _publicKey)).AsTask().Wait();
					Task.Run(async () =>
					{
						try
						{
							// Runs init under the same lock as the command handlers, so two inits
							// cannot overlap.
							lock (_lockCurrentMode)
							{
								if (_initNetworkBooster != true)
								{
									var initRes = NetworkBoosterHelper.Initial().GetAwaiter().GetResult();
									_initNetworkBooster = initRes == 0;
								}
							}
							if (_initNetworkBooster)
							{
								await Task.Delay(500);
								var mode = await QueryNetworkBoosterMode();
								lock (_lockCurrentMode)
								{
									_currentMode = mode;
								}

								// In Auto mode the list is not refreshed here; the monitor loop
								// calls GetAppList with Balance after each foreground change.
								if (_currentMode != NetworkBoosterMode.Auto)
								{
									await NetworkBoosterHelper.GetAppList(mode: (int)mode);
								}
							}
						}
						catch (HsaClientException hsaEx)
						{
							HsaExceptionHandler(hsaEx);
						}
						catch (Exception ex)
						{
							BgLoggingHelper.Log(
								$"Network status changed, got exception {ex}",
								LoggingLevel.Critical);
						}
					}).Wait();
				}
				base.NetworkChanged();
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log(
					$"Network status changed, got exception {e}",
					LoggingLevel.Critical);
			}
		}

		/// <summary>
		/// The message is decrypted with _privateKey into a command key and a value, and replies
		/// are encrypted with _publicKey. Unknown commands get no reply, and an exception from any
		/// command is logged with no reply sent.
		/// </summary>
		public void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
		{
			try
			{
				var decrypted = CryptographyHelper.DecryptCommand(args.Request.Message, _privateKey);
				var command = decrypted.Key;
				var value = decrypted.Value;
				switch (command)
				{
					case "NetworkBooster.GetIconRequest":
						GetIconCommand(args, value);
						break;
					case "NetworkBooster.SetModeRequest":
						ChangeNetworkBoosterModeCommand(value);
						break;
					case "NetworkBooster.HandoverToBackground":
						HandOverToBackgroundCommand(value);
						break;
					case "NetworkBooster.UserAuthority":
						var isAdmin = IsUserInAdministratorGroup();
						NetworkBoosterStorageDataHelper.AdminUser = isAdmin;
						BgLoggingHelper.Log($"isAdmin = {isAdmin}", LoggingLevel.Information);
						// The reply value is bool.ToString, so "True" or "False".
						var msg = CryptographyHelper.EncryptCommand("NetworkBooster.UserAuthority", isAdmin.ToString(), _publicKey);
						var result = args.Request.SendResponseAsync(msg);
						// The response is not awaited, so the handler returns before the send
						// completes; the Completed handler does nothing.
						result.Completed += (asyncInfo, asyncStatus) =>
						{
						};
						break;
					default:
						break;
				}
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log($"{nameof(ReceivedRequestHandler)}, got exception {e}", LoggingLevel.Error);
			}
		}

		/// <summary>
		/// The monitor loop reads this status under the same lock and sends nothing unless it is
		/// Success.
		/// </summary>
		public void ConnectionCloseHandler(AppServiceConnectionStatus status)
		{
			Console.WriteLine($"ConnectionCloseHandler status changed => {status}");
			lock (_lockConnectionResult)
			{
				_connectionStatus = status;
			}

		}

		/// <summary>
		/// Each cycle waits on the signal, then takes a snapshot of the mode and the connection
		/// status. It acts only in Auto mode with a Success status, then sleeps for the current
		/// period. An exception in a cycle marks the connection AppUnavailable, which skips the
		/// Auto branch until the status is Success again, and waits 10000 ms before the normal
		/// sleep.
		/// </summary>
		private void SendTopProiority(object data)
		{
			try
			{
				var appDetect = data as ForegroundAppDetect;
				while (true)
				{
					_setTopPrioritySignal.WaitOne();
					try
					{
						NetworkBoosterMode mode;
						AppServiceConnectionStatus connectionStatus;
						lock (_lockCurrentMode)
						{
							mode = _currentMode;
						}

						lock (_lockConnectionResult)
						{
							connectionStatus = _connectionStatus;
						}
						
						if (mode == NetworkBoosterMode.Auto && connectionStatus == AppServiceConnectionStatus.Success && _connection != null)
						{
							var backgroundJob = true;
							lock(_lockCurrentMode)
							{
								backgroundJob = _backgroundDoTheGetAppListJob;
							}
							var currentForegroundAppName = appDetect.GetActiveWindowName();
							// The app has taken over: the name is forwarded every cycle, even when
							// unchanged, and a null name is sent as an empty string.
							if (!backgroundJob)
							{
								Task.Run(async () =>
								{
									try
									{
										await _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("NetworkBooster.SendForegroundRoutine", currentForegroundAppName ?? string.Empty, _publicKey));
									}
									catch (Exception ex)
									{
										BgLoggingHelper.Log(
											$"{ex}",
											LoggingLevel.Information);
									}
								}).Wait(_taskTimeout);
							}
							else if (_lastForegroundAppName != currentForegroundAppName)
							{
								Console.WriteLine($"backgroundJob is {backgroundJob} => {currentForegroundAppName}");
								Task.Run(async () =>
								{
									try
									{
										// Init is checked and run under the lock that the request
										// handlers hold for theirs, so only one runs at a time.
										lock (_lockCurrentMode)
										{
											if (_initNetworkBooster == false)
											{
												var initRes = NetworkBoosterHelper.Initial().GetAwaiter().GetResult();
												_initNetworkBooster = initRes == 0;
											}
										}

										if (_initNetworkBooster)
										{
											// SetTopProcess is given up to 3000 ms; unless it fails,
											// the name is kept and the log line below runs, even when
											// the delay wins the race.
											var firstFinished = await Task.WhenAny(new[]
											{
											NetworkBoosterHelper.SetTopProcess(
												name: currentForegroundAppName),
											Task.Delay(millisecondsDelay: _taskTimeout),
										});
											await firstFinished;
											_lastForegroundAppName = currentForegroundAppName;
											BgLoggingHelper.Log("Set " + _lastForegroundAppName + " as top priority", LoggingLevel.Verbose);

											// After each top-process change the list is refreshed
											// with Balance, not with _currentMode.
											await NetworkBoosterHelper.GetAppList(
												mode: (int)NetworkBoosterMode.Balance);
										}
									}
									catch (HsaClientException hsaEx)
									{
										HsaExceptionHandler(hsaEx);
									}
									catch (Exception ex)
									{
										BgLoggingHelper.Log($"Set {ex} failed", LoggingLevel.Error);
									}
								}).Wait();
							}

						}
					}
					catch (Exception ex)
					{
						BgLoggingHelper.Log(
							$"MIRIVO.Bg.NetworkBooster.SendTopProiority {ex} failed, in loop",
							LoggingLevel.Information);
						lock (_lockConnectionResult)
						{
							_connectionStatus = AppServiceConnectionStatus.AppUnavailable;
						}

						Thread.Sleep(millisecondsTimeout: _reconnectionWaitTime);
					}
					int updateInfoDuration;
					// Read under the lock because HandOverToBackgroundCommand writes it from the
					// request thread; after a "False" handover the cycles are about 1000 ms apart
					// plus the work time.
					lock (_lockCurrentMode)
					{
						updateInfoDuration = _updateInfoDuration;
					}

					Thread.Sleep(millisecondsTimeout: updateInfoDuration);
				}
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"{ex}", LoggingLevel.Verbose);
			}
		}
		/// <summary>
		/// Sends an encrypted GetModeRequest and waits for the reply. An exception or an unexpected
		/// reply key returns Off. A matching key with a value that fails to parse returns the
		/// enum's default value, which TryParse sets on failure.
		/// </summary>
		private async Task<NetworkBoosterMode> QueryNetworkBoosterMode()
		{
			var networkBoosterMode = NetworkBoosterMode.Off;

			try
			{
				var result = await _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("NetworkBooster.GetModeRequest", "NetworkBooster.GetModeRequest", _publicKey));
				var response = CryptographyHelper.DecryptCommand(result.Message, _privateKey);
				Console.WriteLine($"key=" + response.Key);
				Console.WriteLine($"value=" + response.Value);
				if (response.Key == "NetworkBooster.GetModeResult")
				{
					Enum.TryParse(response.Value, out networkBoosterMode);
					return networkBoosterMode;
				}
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"MIRIVO.Bg.NetworkBooster.QueryNetworkBoosterMode =>" + ex, LoggingLevel.Verbose);
			}

			return networkBoosterMode;
		}


		/// <summary>
		/// The value is parsed straight into _currentMode under the lock. Parsing is case-sensitive
		/// and accepts numeric strings, so "Auto" and a matching number both work. When init is
		/// needed it is waited on for up to 3000 ms while the lock is held, which also holds up the
		/// monitor loop's snapshot.
		/// </summary>
		private void ChangeNetworkBoosterModeCommand(string value)
		{
			Console.WriteLine(value);

			lock (_lockCurrentMode)
			{
				try
				{
					Enum.TryParse(value, out _currentMode);
					if (_currentMode != NetworkBoosterMode.Off && _initNetworkBooster == false)
					{
						Task.Run(async () =>
						{
							try
							{
								var initRes = await NetworkBoosterHelper.Initial();
								_initNetworkBooster = initRes == 0;
								if (_initNetworkBooster)
								{
									await NetworkBoosterHelper.GetAppList(
										mode: (int)_currentMode);
								}
							}
							catch (HsaClientException hsaEx)
							{
								HsaExceptionHandler(hsaEx);
							}
							catch (Exception ex)
							{
								BgLoggingHelper.Log($"{ex}", LoggingLevel.Verbose);
							}
						}).Wait(_taskTimeout);
					}
				}
				catch
				{
					_currentMode = NetworkBoosterMode.Off;
				}
			}
		}

		/// <summary>
		/// The value is a full path. The icon is saved as a PNG in the app's local folder, named
		/// after the part after the last backslash: "C:\\Apps\\x.exe" becomes "x.exe.png",
		/// replacing any existing file. A null icon replies Failed. An exception escapes to
		/// ReceivedRequestHandler and no reply is sent.
		/// </summary>
		private void GetIconCommand(AppServiceRequestReceivedEventArgs args, string value)
		{
			const string process = "NetworkBooster.GetIconRequest";
			BgLoggingHelper.Log(process + "=>" + value, LoggingLevel.Verbose);

			ImageSource imageSrc = GetIcon.GetAppItemIcon(value, false, false);
			if (imageSrc != null)
			{
				BitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create((BitmapSource)imageSrc));
				var fileName = value.Substring(value.LastIndexOf("\\") + 1);
				var storageFolder = ApplicationData.Current.LocalFolder;
				// The WinRT async calls run on a pool thread and are waited on synchronously,
				// because this handler is not async.
				Task<StorageFile> storageTask = Task.Run(async () =>
				{
					return await storageFolder.CreateFileAsync(fileName + ".png", CreationCollisionOption.ReplaceExisting);
				});
				storageTask.Wait();
				StorageFile imageFile = storageTask.Result;
				if (imageFile != null)
				{
					Task<IRandomAccessStream> randomTask = Task.Run(async () =>
					{
						return await imageFile.OpenAsync(FileAccessMode.ReadWrite);
					});
					randomTask.Wait();
					var randomAccessStream = randomTask.Result;
					using (var outputStream = randomAccessStream.AsStreamForWrite())
					{
						encoder.Save(outputStream);
					}
					// The random-access stream is disposed only after the write stream wrapped
					// around it has been closed.
					randomAccessStream.Dispose();
					GetIconResponse(args, value, success: true);
					return;
				}

			}
			GetIconResponse(args, value, success: false);


		}
		/// <summary>
		/// Replies with the encrypted status "Success" or "Failed"; the console colour only affects
		/// console output.
		/// </summary>
		private void GetIconResponse(AppServiceRequestReceivedEventArgs args, string value, bool success)
		{
			try
			{
				var status = success ? "Success" : "Failed";
				Console.ForegroundColor = success ? ConsoleColor.White : ConsoleColor.Red;
				BgLoggingHelper.Log("NetworkBooster.GetIconResult" + " " + status + " => " + value, LoggingLevel.Verbose);

				var result = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand("NetworkBooster.GetIconResult", status, _publicKey));
				result.Completed += (asyncInfo, asyncStatus) =>
				{
				};
			}
			catch (Exception e)
			{
				BgLoggingHelper.Log($"MIRIVO.Bg.NetworkBooster.GetIconResponse() got exception =>" + e, LoggingLevel.Verbose);
			}
		}

		/// <summary>
		/// The timer is cancelled first, so each wiring shows at most one toast, and promotion is
		/// checked again in case it changed since the constructor.
		/// </summary>
		private void NotificationTimerElapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				_highlightNotification.Cancel(NotificationTimerElapsed);
				if (!HighlightRecordHelper.ShouldTheFeatureBePromoted(FeatureName.NetworkBooster))
				{
					return;
				}
				BgLoggingHelper.Log(
					" network booster NotificationTimerElapsed trigger notification",
					LoggingLevel.Verbose);

				string OkContent = resLoader.GetStringForUri(new Uri("ms-appx:///MirivoBackgroundTask/Resources/LaunchApp"));
				string IgnoreContent = resLoader.GetStringForUri(new Uri("ms-appx:///MirivoBackgroundTask/Resources/DontShowAgain"));
				string Message = resLoader.GetStringForUri(new Uri(HighlightByNotificationHelper.GetNotificationContextUrl(FeatureName.NetworkBooster)));

				ToastNotificationHelper.Create2ButtonToastNotification(
					autoLaunchId: ToastNotificationLaunchId.NetworkBooster,
					titleText: Message,
					button1Text: OkContent,
					button2Text: IgnoreContent,
					btn1Argument: ToastNotificationCommands.Btn1Clicked,
					btn2Argument: ToastNotificationCommands.DontShowAgain,
					btn1ActType: ToastActivationType.Foreground,
					btn2ActType: ToastActivationType.Background,
					remindMeLater: DateTime.Now.AddHours(1),
					group: ToastNotificationGroupName.HighlightByNotification);
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Error);
			}
		}

		/// <summary>
		/// "True" hands the job back to this module: init runs if needed, then the 3000 ms period
		/// is restored. "False" lets the app drive, and the loop forwards names every 1000 ms. The
		/// comparison is case-sensitive, so "true" or any other value changes nothing.
		/// </summary>
		private void HandOverToBackgroundCommand(string value)
		{
			try
			{
				lock (_lockCurrentMode)
				{
					if (value == true.ToString())
					{
						if (_currentMode != NetworkBoosterMode.Off && _initNetworkBooster == false)
						{
							Task.Run(async () =>
							{
								try
								{
									var initRes = await NetworkBoosterHelper.Initial();
									_initNetworkBooster = initRes == 0;
									if (_initNetworkBooster)
									{
										await NetworkBoosterHelper.GetAppList(
											mode: (int)_currentMode);
									}
								}
								catch (HsaClientException hsaEx)
								{
									HsaExceptionHandler(hsaEx);
								}
								catch (Exception ex)
								{
									BgLoggingHelper.Log($"{ex}", LoggingLevel.Verbose);
								}
							}).Wait(_taskTimeout);
						}
						this._updateInfoDuration = _updateInfoDurationForBackground;
						_backgroundDoTheGetAppListJob = true;
					}
					else if (value == false.ToString())
					{
						this._updateInfoDuration = _updateInfoDurationForForeground;
						_backgroundDoTheGetAppListJob = false;
					}
				}
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"{ex}", LoggingLevel.Verbose);
			}
		}

		/// <summary>
		/// Searches the current identity's claims for a value containing the group SID string. Any
		/// exception is logged and reported as true.
		/// </summary>
		private bool IsUserInAdministratorGroup()
		{
			try
			{
				var windowsIdentity = WindowsIdentity.GetCurrent();
				if (windowsIdentity != null)
				{
					var windowsPrincipal = new WindowsPrincipal(windowsIdentity);
					List<Claim> adminList = new List<Claim>(windowsPrincipal.UserClaims);
					if (adminList.Find(p => p.Value.Contains("S-1-5-32-544")) != null)
					{
						// it's administrator
						return true;
					}
				}

				// it's standard user
				return false;
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"{ex}", LoggingLevel.Verbose);
				return true;
			}
		}

		/// <summary>
		/// After a driver client error the RPC connection is closed, so the next call inits the
		/// driver again, and other modules are told the socket bind failed though the driver was
		/// installed.
		/// </summary>
		private void HsaExceptionHandler(HsaClientException hsaEx)
		{
			BgLoggingHelper.Log($"{hsaEx}", LoggingLevel.Error);
			NetworkBoosterHelper.CloseRPCConnection();
			_initNetworkBooster = false;
			_obs.Publish(eventName: CrossModulesObserver.CrossModulesObserverEvent.BindedSocketFailedButNetworkBoosterDriverWasInstalled);
		}

		/// <summary>
		/// string.Equals here is an ordinal, case-sensitive match against the stored driver
		/// version.
		/// </summary>
		private static bool MatchedDriver(string driverVer)
		{
			return NetworkBoosterStorageDataHelper.DriverVer.Equals(driverVer);
		}

		/// <summary>
		/// Field initializers run before the constructor body, so this loader is ready when the
		/// timer fires.
		/// </summary>
		private readonly ResourceLoader resLoader = new ResourceLoader();
		/// <summary>
		/// Feature code checked in the constructor through FeatureByteExist; without it the module
		/// loads no booster.
		/// </summary>
		private const string _networkBoosterFeatureByte = "kF";
	}
}
