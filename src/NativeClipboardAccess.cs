using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace MeshCentralRouter
{
	/// <summary>Text access to the clipboard, retried while it is busy. Writing null does nothing; an empty string clears the clipboard.</summary>
	internal static class NativeClipboardAccess
	{
		internal static async Task<string> Read()
		{
			// Exceptions on tries 0 to 19 are retried after 25 ms each, so the 21st failure
			// propagates to the caller after roughly half a second of waiting.
			for (int i = 0; ; i++)
			{
				try { return Clipboard.GetText(TextDataFormat.UnicodeText); }
				catch (COMException) when (i < 20) { await Task.Delay(25); }
			}
		}
		internal static async Task Write(string text)
		{
			if (text == null) return;
			for (int i = 0; ; i++)
			{
				// Empty text clears the clipboard rather than storing an empty string.
				try { if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text, TextDataFormat.UnicodeText); return; }
				catch (COMException) when (i < 20) { await Task.Delay(25); }
			}
		}
	}
}
