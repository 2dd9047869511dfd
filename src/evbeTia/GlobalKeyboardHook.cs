using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Versioning;

namespace evbeTia
{
	/// <summary>
	/// A class that manages a global low level keyboard hook
	/// </summary>
	public class GlobalKeyboardHook
	{
		#region Constant, Structure and Delegate Definitions

		/// <summary>
		/// defines the callback type for the hook
		/// </summary>
		public delegate int LLKeyboardHook(int Code, int wParam, ref KeyBoardHookStruct lParam);

		/// <summary>
		/// Field order and sizes must match the native KBDLLHOOKSTRUCT, because the struct is
		/// marshalled by reference from the hook.
		/// </summary>
		public struct KeyBoardHookStruct
		{
			public int vkCode;
			public int scanCode;
			public int flags;
			public int time;
			public int dwExtraInfo;
		}

		const int WH_KEYBOARD_LL = 13;
		const int WM_KEYDOWN = 0x100;
		const int WM_KEYUP = 0x101;
		const int WM_SYSKEYDOWN = 0x104;
		const int WM_SYSKEYUP = 0x105;

		#endregion

		#region Instance Variables

		/// <summary>
		/// The collections of keys to watch for
		/// </summary>
		public List<Keys> HookedKeys = new List<Keys>();
		/// <summary>
		/// Handle to the hook, need this to unhook and call the next hook
		/// </summary>
		IntPtr hhook = IntPtr.Zero;
		/// <summary>
		/// The callback passed to the hook, kept alive for the lifetime of this instance
		/// </summary>
		private readonly LLKeyboardHook llkh;

		#endregion

		#region Events

		/// <summary>
		/// Occurs when one of the hooked keys is pressed
		/// </summary>
		public event KeyEventHandler KeyDown;
		/// <summary>
		/// Occurs when one of the hooked keys is released
		/// </summary>
		public event KeyEventHandler KeyUp;

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="GlobalKeyboardHook"/> class.
		/// </summary>
		public GlobalKeyboardHook()
		{
			// Kept in a field so the delegate is not garbage-collected while native code still
			// calls it through the hook.
			llkh = new LLKeyboardHook(HookProc);
		}

		/// <summary>
		/// Releases unmanaged resources and performs other cleanup operations before the
		/// <see cref="GlobalKeyboardHook"/> is reclaimed by garbage collection and uninstalls the keyboard hook.
		/// </summary>
		~GlobalKeyboardHook()
		{
			// The finalizer runs on the finalizer thread. UnhookWindowsHookEx also works with a
			// zero handle and then just fails.
			HookOff();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Installs the global hook 
		/// </summary>
		public void HookOn()
		{
			// A low-level hook needs a module handle but no thread ID. Thread 0 makes the hook
			// global to the desktop.
			IntPtr hInstance = LoadLibrary("User32");
			hhook = SetWindowsHookEx(WH_KEYBOARD_LL, llkh, hInstance, 0);
		}

		/// <summary>
		/// Uninstalls the global hook
		/// </summary>
		public void HookOff()
		{
			UnhookWindowsHookEx(hhook);
		}

		/// <summary>
		/// The callback for the keyboard hook
		/// </summary>
		/// <param name="Code">The hook code, if it isn't >= 0, the function shouldn't do anyting</param>
		/// <param name="wParam">The event type</param>
		/// <param name="lParam">The keyhook event information</param>
		public int HookProc(int Code, int wParam, ref KeyBoardHookStruct lParam)
		{
			// A negative code must be passed straight to the next hook.
			if (Code >= 0)
			{
				Keys key = (Keys)lParam.vkCode;
				// Only listed keys raise events, and the list is compared against the bare key
				// code before modifiers are added.
				if (HookedKeys.Contains(key))
				{
					key = AddModifiers(key);
					KeyEventArgs kea = new KeyEventArgs(key);
					if ((wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) && (KeyDown != null))
					{
						KeyDown(this, kea);
					}
					else if ((wParam == WM_KEYUP || wParam == WM_SYSKEYUP) && (KeyUp != null))
					{
						KeyUp(this, kea);
					}
					// Returning 1 swallows the key, so other applications never see it. Unhandled
					// keys continue down the chain.
					if (kea.Handled)
						return 1;
				}
			}
			return CallNextHookEx(hhook, Code, wParam, ref lParam);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Adds the modifier keys 
		/// </summary>
		/// <param name="key">The key pressed</param>
		/// <returns>An instance of the <see cref="Keys"/> that contains the keycode and modifiers</returns>
		private Keys AddModifiers(Keys key)
		{
			// A negative value, meaning the high bit is set, means the key is held down. Caps
			// Lock has no modifier bit in Keys, so it is not added.
			if (GetKeyState(VK_SHIFT) < 0)
				key |= Keys.Shift;
			if (GetKeyState(VK_CONTROL) < 0)
				key |= Keys.Control;
			if (GetKeyState(VK_MENU) < 0)
				key |= Keys.Alt;
			return key;
		}

		#endregion

		#region External Methods

		private const int VK_SHIFT = 0x10;
		private const int VK_CONTROL = 0x11;
		private const int VK_MENU = 0x12;
		private const int VK_CAPITAL = 0x14;

		[DllImport("user32.dll")]
		private static extern int CallNextHookEx(IntPtr hhk, int code, int wParam, ref KeyBoardHookStruct lParam);

		[DllImport("user32.dll")]
		private static extern IntPtr SetWindowsHookEx(int idHook, LLKeyboardHook callback, IntPtr hInstance, uint threadID);

		[DllImport("user32.dll")]
		private static extern bool UnhookWindowsHookEx(IntPtr hInstance);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern short GetKeyState(int keyCode);

		#endregion
	}
}
