using System;
using System.Windows.Threading;
using DalvaNia.Bootstrap;
using DalvaNia.Core.Interfaces;
using DalvaNia.Core.Messages;
using DalvaNia.Core.ViewModels;
using Form_com;

namespace DalvaNiaWPF;

/// <summary>
/// Bridge between the new WPF main window and the legacy MainForm business
/// logic.
/// </summary>
internal sealed class MainFormBridge : MainForm1
{
	private readonly IMessageBus _bus;
	private readonly MainViewModel _wpfVm;
	private readonly Dispatcher _dispatcher;
	private IDisposable? _portStatusSub;
	private ICVDChart? _chart;
	private bool _cleanedUp;

	public MainFormBridge(MainViewModel wpfVm, IMessageBus bus, Dispatcher dispatcher)
	{
		_wpfVm = wpfVm;
		_bus = bus;
		_dispatcher = dispatcher;

		// Legacy forwards RunningStateChanged here so we can mirror to WPF.
		ViewModel.RunningStateChanged += running =>
			_ = _dispatcher.Invoke(() => _wpfVm.IsRunning = running);

		// Inject services into the legacy MainViewModel.
		ViewModel.SetServices(AppServices.PortManager, AppServices.Config, bus);

		// Initial state
		ViewModel.LockStatus = _wpfVm.LockStatus;

		// Propagate WPF LockStatus changes back to legacy
		_wpfVm.PropertyChanged += OnWpfVmPropertyChanged;

		// Subscribe to port status messages so StopButton enables when port opens.
		// Marshal to the UI thread via BeginInvoke.
		_portStatusSub = bus.Subscribe<PortStatusChanged>(msg =>
		{
			if (IsHandleCreated)
			{
				BeginInvoke((Action)(() =>
				{
					if (msg.IsOpen)
						StopButton.Enabled = true;
					else if (!ViewModel.LockStatus)
						StopButton.Enabled = false;
				}));
			}
		});

		// Force handle creation so BeginInvoke can be used.
		_ = Handle;
	}

	public void LockPanel(bool locked)
	{
		// Expose the legacy lockpanel() to the WPF views.
		lockpanel(locked);
	}

	/// <summary>
	/// Attach the chart implementation used by the legacy code.
	/// </summary>
	public void AttachChart(ICVDChart chart) => _chart = chart;

	// Resolves to the attached chart (null until AttachChart is called).
#pragma warning disable CS8764
	protected override ICVDChart Chart => _chart!;
#pragma warning restore CS8764

	public override void ShowMsg(object msg)
	{
		_bus?.Publish(new LogMessage(msg?.ToString() ?? ""));
	}

	private void OnWpfVmPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MainViewModel.LockStatus))
			ViewModel.LockStatus = _wpfVm.LockStatus;
	}

	private void CleanupSubscriptions()
	{
		if (_cleanedUp) return;
		_cleanedUp = true;

		try { _portStatusSub?.Dispose(); } catch { }
		try { _wpfVm.PropertyChanged -= OnWpfVmPropertyChanged; } catch { }
	}

	protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
	{
		CleanupSubscriptions();
		base.OnFormClosing(e);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) CleanupSubscriptions();
		base.Dispose(disposing);
	}

	// Shut down the WPF application once the legacy form has closed.
	protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
	{
		base.OnFormClosed(e);
		var app = System.Windows.Application.Current;
		if (app != null)
			_dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
	}
}
