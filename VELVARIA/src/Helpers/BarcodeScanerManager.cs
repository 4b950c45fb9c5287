using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VELVARIA.Helpers
{
	/// <summary>
	/// Keyboard-wedge barcode scanner. The scanner types its code as ordinary keystrokes; through
	/// Raw Input (WM_INPUT) the manager sees which keyboard device each key came from. Keys from the
	/// chosen device (SetDeviceFilter) mark barcode input: the first key of a scan raises
	/// OnBarcodeScanerEventArgsPressed with needClearField, the scanner's Enter raises it with
	/// isPresedEnter. The characters themselves still reach the focused control as normal keys.
	/// </summary>
	public class BarcodeScanerManager
	{
		/// <summary>
		/// A scanner key coming later than this after the previous one starts a new scan (the same
		/// 1700 ms the search boxes wait for a scan to end).
		/// </summary>
		private const int ScanGapMs = 1700;

		private const int WM_INPUT = 0x00FF;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_SYSKEYDOWN = 0x0104;
		private const ushort VK_RETURN = 0x0D;
		private const uint RIM_TYPEKEYBOARD = 1;
		private const uint RID_INPUT = 0x10000003;
		private const uint RIDI_DEVICENAME = 0x20000007;
		private const uint RIDEV_REMOVE = 0x00000001;
		private const uint RIDEV_INPUTSINK = 0x00000100;

		private string deviceFilter;
		private HwndSource hwndSource;
		private bool isScanning;
		private DateTime lastScanKeyTime = DateTime.MinValue;
		private readonly Dictionary<IntPtr, string> deviceNames = new Dictionary<IntPtr, string>();

		/// <summary>
		/// Start of a scan (needClearField) and the scanner's Enter (isPresedEnter).
		/// </summary>
		public event EventHandler<BarcodeScanerEventArgs> OnBarcodeScanerEventArgsPressed;

		/// <summary>
		/// A scanned code that is not a goods barcode (an excise stamp), passed on by the search boxes.
		/// </summary>
		public event EventHandler<BarcodeScanerEventArgs> OnBarcodeExciseStampScanerEventArgsPressed;

		/// <summary>
		/// True while the last key pressed came from the scanner device.
		/// </summary>
		public bool IsBarkodeInput { get; private set; }

		/// <summary>
		/// Raw Input names of the keyboard devices present, in the system's order.
		/// </summary>
		public static List<string> GetKeyboardDevices()
		{
			var result = new List<string>();
			uint count = 0;
			uint size = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
			if (GetRawInputDeviceList(null, ref count, size) != 0 || count == 0)
				return result;
			var list = new RAWINPUTDEVICELIST[count];
			if (GetRawInputDeviceList(list, ref count, size) == uint.MaxValue)
				return result;
			for (int i = 0; i < count; i++)
			{
				if (list[i].dwType != RIM_TYPEKEYBOARD)
					continue;
				string name = GetDeviceName(list[i].hDevice);
				if (!string.IsNullOrEmpty(name) && !result.Contains(name))
					result.Add(name);
			}
			return result;
		}

		/// <summary>
		/// Keys from this device (a name from GetKeyboardDevices) count as scanner input.
		/// </summary>
		public void SetDeviceFilter(string deviceName)
		{
			deviceFilter = deviceName;
			isScanning = false;
			IsBarkodeInput = false;
		}

		/// <summary>
		/// Registers the window for keyboard Raw Input and hooks its window procedure.
		/// </summary>
		public void AddBarcodeScanerWndProc(Window window)
		{
			RemoveScanBarcodeWndProc();
			IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
			hwndSource = HwndSource.FromHwnd(hwnd);
			if (hwndSource == null)
				return;
			var device = new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x06, dwFlags = RIDEV_INPUTSINK, hwndTarget = hwnd };
			RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
			hwndSource.AddHook(WndProc);
		}

		/// <summary>
		/// Removes the hook and the Raw Input registration; may be called from any thread.
		/// </summary>
		public void RemoveScanBarcodeWndProc()
		{
			HwndSource source = hwndSource;
			hwndSource = null;
			if (source == null || source.IsDisposed)
				return;
			Action remove = () =>
			{
				if (source.IsDisposed)
					return;
				source.RemoveHook(WndProc);
				var device = new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x06, dwFlags = RIDEV_REMOVE, hwndTarget = IntPtr.Zero };
				RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
			};
			if (source.CheckAccess())
				remove();
			else if (!source.Dispatcher.HasShutdownStarted)
				source.Dispatcher.BeginInvoke(remove);
		}

		/// <summary>
		/// Hands a scanned excise stamp to the subscribers of OnBarcodeExciseStampScanerEventArgsPressed.
		/// </summary>
		public void SendEventExciseStampBarcodeScaned(string barcode)
		{
			OnBarcodeExciseStampScanerEventArgsPressed?.Invoke(this, new BarcodeScanerEventArgs(false, false, barcode ?? string.Empty));
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == WM_INPUT)
				ProcessRawInput(lParam);
			return IntPtr.Zero;
		}

		private void ProcessRawInput(IntPtr hRawInput)
		{
			uint headerSize = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
			uint size = 0;
			GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref size, headerSize);
			if (size == 0)
				return;
			IntPtr buffer = Marshal.AllocHGlobal((int)size);
			try
			{
				if (GetRawInputData(hRawInput, RID_INPUT, buffer, ref size, headerSize) != size)
					return;
				var header = (RAWINPUTHEADER)Marshal.PtrToStructure(buffer, typeof(RAWINPUTHEADER));
				if (header.dwType != RIM_TYPEKEYBOARD)
					return;
				var keyboard = (RAWKEYBOARD)Marshal.PtrToStructure(IntPtr.Add(buffer, (int)headerSize), typeof(RAWKEYBOARD));
				if (keyboard.Message != WM_KEYDOWN && keyboard.Message != WM_SYSKEYDOWN)
					return;
				OnKeyDown(header.hDevice, keyboard.VKey);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		private void OnKeyDown(IntPtr hDevice, ushort vKey)
		{
			if (string.IsNullOrEmpty(deviceFilter) || !string.Equals(GetCachedDeviceName(hDevice), deviceFilter, StringComparison.OrdinalIgnoreCase))
			{
				IsBarkodeInput = false;
				isScanning = false;
				return;
			}

			IsBarkodeInput = true;
			DateTime now = DateTime.Now;
			if (vKey == VK_RETURN)
			{
				isScanning = false;
				lastScanKeyTime = DateTime.MinValue;
				OnBarcodeScanerEventArgsPressed?.Invoke(this, new BarcodeScanerEventArgs(false, true));
				return;
			}
			if (!isScanning || now > lastScanKeyTime.AddMilliseconds(ScanGapMs))
			{
				isScanning = true;
				OnBarcodeScanerEventArgsPressed?.Invoke(this, new BarcodeScanerEventArgs(true, false));
			}
			lastScanKeyTime = now;
		}

		private string GetCachedDeviceName(IntPtr hDevice)
		{
			if (!deviceNames.TryGetValue(hDevice, out string name))
			{
				name = GetDeviceName(hDevice);
				deviceNames[hDevice] = name;
			}
			return name;
		}

		private static string GetDeviceName(IntPtr hDevice)
		{
			uint chars = 0;
			GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, IntPtr.Zero, ref chars);
			if (chars == 0)
				return string.Empty;
			IntPtr data = Marshal.AllocHGlobal((int)chars * 2);
			try
			{
				if ((int)GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, data, ref chars) <= 0)
					return string.Empty;
				return Marshal.PtrToStringUni(data) ?? string.Empty;
			}
			finally
			{
				Marshal.FreeHGlobal(data);
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RAWINPUTDEVICELIST
		{
			public IntPtr hDevice;
			public uint dwType;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RAWINPUTDEVICE
		{
			public ushort usUsagePage;
			public ushort usUsage;
			public uint dwFlags;
			public IntPtr hwndTarget;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RAWINPUTHEADER
		{
			public uint dwType;
			public uint dwSize;
			public IntPtr hDevice;
			public IntPtr wParam;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RAWKEYBOARD
		{
			public ushort MakeCode;
			public ushort Flags;
			public ushort Reserved;
			public ushort VKey;
			public uint Message;
			public uint ExtraInformation;
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[] pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

		[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, IntPtr pData, ref uint pcbSize);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

		[DllImport("user32.dll")]
		private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);
	}
}
