using System;
using System.Threading.Tasks;
using System.Windows;
using DalvaNia.Bootstrap;
using DalvaNia.Core.Interfaces;
using DalvaNia.Core.Messages;
using DalvaNia.Core.Services;
using DalvaNiaWPF.Localization;
using DalvaNiaWPF.Services;
using DalvaNiaWPF.Views;
using Drivers;
using BasicTool;
using Infos;
using M_Cloud;
using Form_com;
using DalvaNia.Core.ViewModels;

namespace DalvaNiaWPF;

public partial class App : Application
{
	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		LocalizationService.Initialize();

		// Show cover form IMMEDIATELY (before anything else) so the splash
		// appears with no delay.
		var cover = new Cover();
		cover.ShowCover();
		cover.ShowStatus("Initializing...");

		// Core bootstrap: MessageBus, PortManager, Config — no forms.
		AppServices.Initialize();

		// Wire core services to WPF implementations.
		// WorkspaceDirectory → M_Cloud.CloudCore (WPF layer).
		WorkspaceDirectory.Fetcher = () => CloudCore.GetOnlineClientsAsync();
		// WorkspaceNameProbe → M_Cloud.CloudCore (WPF layer).
		WorkspaceNameProbe.Checker = name =>
		{
			var myWsName = "";
			try { if (Info.InfoList != null && Info.InfoList.TryGetValue("_workspace", out var w)) myWsName = w; } catch { }
			return CloudCore.CheckWorkspaceNameAsync(CloudCore.CloudName, CloudCore.GroupKey, CloudCore.GroupCode, name, myWsName);
		};
		// TrialLimitProbe → M_Cloud.CloudCore (WPF layer).
		TrialLimitProbe.Checker = async () =>
		{
			var cloud = (RegistryForm.GetValue("SOFTWARE\\PelsaTor\\CloudCore", "Cloud") ?? "").Trim();
			var key = (RegistryForm.GetValue("SOFTWARE\\PelsaTor\\CloudCore", "GroupKey") ?? "").Trim();
			var code = (RegistryForm.GetValue("SOFTWARE\\PelsaTor\\CloudCore", "GroupCode") ?? "").Trim();
			if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(code)) return false;
			if (string.IsNullOrEmpty(cloud)) cloud = "Azure(East-US)";
			return await CloudCore.IsTrialOverWorkspaceLimitAsync(cloud, key, code);
		};
		// YouRenGatewayHelper.EnsureSubnetAsync → BasicTool.WebTool.
		YouRenGatewayHelper.EnsureSubnetAsync = async (string ip) =>
		{
			try
			{
				if (string.IsNullOrWhiteSpace(ip)) return;
				if (WebTool.SubNetAvailable(ip)) return;
				string ws = null;
				if (Info.InfoList != null && Info.InfoList.TryGetValue("_workspace", out var w)) ws = w;
				await WebTool.AddSubNet(ip, ws ?? "");
			}
			catch (Exception ex) { PostLog("[Subnet] " + ip + ": " + ex.Message); }
		};

		// Install the pip hook so PyDriver auto-install/upgrade/uninstall
		// route through the PackageInstallDialog (live streaming pip output).
		// Falls back to silent Process.Start when no main window is available.
		PyDriverPipHook.PipInstaller = (moduleName, fileName, args) =>
		{
			var owner = Application.Current?.MainWindow;
			// No sensible owner window — fall back to the silent path.
			if (owner == null || !owner.IsVisible)
				return RunPipSilent(fileName, args);
			try
			{
				return owner.Dispatcher.Invoke(() =>
					PackageInstallDialog.RunAsync(
						owner,
						$"Installing {moduleName} ...",
						progress => Task.Run(() => RunPipWithProgress(fileName, args, progress))
					).GetAwaiter().GetResult());
			}
			catch
			{
				return RunPipSilent(fileName, args);
			}
		};

		// Warm up the Python environment in the background so optimization
		// is ready on first use.
		_ = Task.Run(async () =>
		{
			try
			{
				if (await PythonProbe.DetectAsync()) return;
				if (string.IsNullOrEmpty(PythonProbe.PythonExe)) return;

				PostLog("[PyWarmup] Installing optuna/scipy/numpy in background...");
				bool ok = await PythonProbe.EnsurePackagesAsync(line => PostLog("[PyWarmup] " + line));
				PostLog(ok ? "[PyWarmup] Python environment ready." : "[PyWarmup] Package install failed; optimization will prompt on first use.");
			}
			catch (Exception ex) { PostLog("[PyWarmup] " + ex.Message); }
		});
		// Create and initialize window BEFORE showing.
		// InitializeAsync populates ViewModel data while window is still hidden,
		// so when Show() is called, the UI is already fully configured.
		var window = new MainWindow(e.Args, cover);
		try
		{
			await window.InitializeAsync();
		}
		catch
		{
			// Bootstrap failed — close and dispose the splash, then rethrow.
			try
			{
				cover.Close();
				cover.Dispose();
			}
			catch
			{
			}

			throw;
		}

		window.Show();
		window.LoadLayout();

		// Bring window to foreground.
		// Must be after Show() — the window is not yet visible inside OnStartup.
		window.Activate();

		// Stage 2 of the first-run flow runs AFTER the main window is visible.
		window.ApplyFirstRunPostShow();

		// Close the splash only after the main window owns the screen.
		try
		{
			cover.Close();
			cover.Dispose();
		}
		catch
		{
		}
	}

	private static void PostLog(string msg)
	{
		try
		{
			AppServices.MessageBus.Publish(new LogMessage(msg));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Run pip silently (no output). Used as fallback when the install dialog
	/// cannot be shown (e.g. before main window exists).
	/// </summary>
	private static bool RunPipSilent(string fileName, string args)
	{
		try
		{
			using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = fileName,
				Arguments = args,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			});
			p!.BeginOutputReadLine();
			p.BeginErrorReadLine();
			p.WaitForExit();
			return p.ExitCode == 0;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Run pip while streaming every output/error line to <paramref name="onLine"/>.
	/// Called off the UI thread (PackageInstallDialog).
	/// </summary>
	private static bool RunPipWithProgress(string fileName, string args, Action<string> onLine)
	{
		try
		{
			var psi = new System.Diagnostics.ProcessStartInfo
			{
				FileName = fileName,
				Arguments = args,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};
			using var p = new System.Diagnostics.Process { StartInfo = psi };
			p.OutputDataReceived += (s, e) =>
			{
				if (e.Data != null) onLine?.Invoke(e.Data);
			};
			p.ErrorDataReceived += (s, e) =>
			{
				if (e.Data != null) onLine?.Invoke(e.Data);
			};
			p.Start();
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			p.WaitForExit();
			return p.ExitCode == 0;
		}
		catch (Exception ex)
		{
			try { onLine?.Invoke("[error] " + ex.Message); } catch { }
			return false;
		}
	}
}
