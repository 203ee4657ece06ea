/*
 * Sends setting-change requests over the local named pipe com.evritra.smartsense.settings. Each
 * public method builds a message with CMessageBuilder: the first four bytes are the command code
 * and the parameter values follow. CallPipe then opens a fresh connection, writes those bytes,
 * reads one reply value and closes the pipe. No connection is kept between calls, and callers pass
 * in the command codes exposed as properties.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace ThinkSmartSenseAddin
{
	public class IntelligentSensingPipe
	{
		/// <summary>
		/// These are fixed command codes, each written as the first UInt32 of a request; nothing
		/// here checks that a caller passes one of them.
		/// </summary>
		public UInt32 EVRITRA_SETTING_ENABLE_SST { get; } = 0x00010101;
		public UInt32 EVRITRA_SETTING_ENABLE_BLC { get; } = 0x00020101;
		public UInt32 EVRITRA_SETTING_SET_BLC_AUTO { get; } = 0x00030101;
		public UInt32 EVRITRA_SETTING_ENABLE_MODE { get; } = 0x00040101;
		public UInt32 EVRITRA_SETTING_SET_BROWSING_TIME { get; } = 0x00050101;
		public UInt32 EVRITRA_SETTING_ENABLE_SCREEN_LOCK { get; } = 0x00060101;  
		public UInt32 EVRITRA_SETTING_ENABLE_APPROACH { get; } = 0x00070101;
		public UInt32 EVRITRA_SETTING_SET_APPROACH_DISTANCE { get; } = 0x00080101;
		public UInt32 EVRITRA_SETTING_ENABLE_PRESENTLEAVE { get; } = 0x00090101;
		public UInt32 EVRITRA_SETTING_SET_LEAVE_WAIT { get; } = 0x000A0101;
		public UInt32 EVRITRA_SETTING_UI_INSTALL { get; } = 0x000B0101;
		public UInt32 EVRITRA_SETTING_ENABLE_VIDEOSTOP { get; } = 0x000D0101;
		public UInt32 EVRITRA_SETTING_ENABLE_CAMERADETECT { get; } = 0x000D0201;
		public UInt32 EVRITRA_SETTING_ENABLE_AUTOADJUST { get; } = 0x000E0101;
		public UInt32 EVRITRA_SETTING_HPD_RESET_COMMAND { get; } = 0x000F0101;
		public UInt32 EVRITRA_SETTING_HPD_SET_GLOBAL { get; } = 0x00100101;
		public UInt32 EVRITRA_SETTING_SET_LEAVE_DISTANCE { get; } = 0x00110101;
		public UInt32 EVRITRA_SETTING_ENABLE_CAMERAASSIST { get; } = 0x00120101;
		public UInt32 EVRITRA_SETTING_ENABLE_OVERRIDEOSTIMER { get; } = 0x00130101;
		public UInt32 EVRITRA_SETTING_ENABLE_LEAVE { get; } = 0x00140101;
		public UInt32 EVRITRA_SETTING_SET_LEAVE_TIMER { get; } = 0x00150101;
		public UInt32 EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING { get; } = 0x00160101;
		public UInt32 EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_TIMER { get; } = 0x00170101;
		public UInt32 EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_AC { get; } = 0x00180101;
		public UInt32 EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_DIM { get; } = 0x00190101;
		public UInt32 EVRITRA_SETTING_ENABLE_FACE_SENSING { get; } = 0x001A0101;
		public UInt32 EVRITRA_SETTING_ENABLE_APPROACH_EXTDISP { get; } = 0x001C0101;
		public UInt32 EVRITRA_SETTING_ENABLE_LEAVE_EXTDISP { get; } = 0x001D0101;
		public UInt32 EVRITRA_SETTING_ENABLE_AD_EXTDISP { get; } = 0x001E0101;

		private static int CallPipe(CMessageBuilder builder)
		{
			return CallPipe(builder.ToArray());
		}

		private static int CallPipe(byte[] message)
		{
			var nResult = 0;
			NamedPipeClientStream ClientPipe = null;
			try
			{
				ClientPipe = new NamedPipeClientStream(".", "com.evritra.smartsense.settings",
					PipeDirection.InOut, PipeOptions.None,
					TokenImpersonationLevel.Anonymous);
				// Connect waits at most 3000 ms for the server. A timeout throws, the empty catch
				// swallows it, and the method returns 0.
				ClientPipe.Connect(3000);
				
				BinaryWriter bw = new BinaryWriter(ClientPipe);
				bw.Write(message);
				bw.Flush();

				var br = new BinaryReader(ClientPipe);
				// BinaryReader.Read reads one character of the reply, or returns -1 at end of
				// stream, and that becomes the result. Any exception anywhere in the try leaves
				// nResult at its initial 0.
				nResult = br.Read();
			}
			catch
			{
			}
			finally
			{
				if (ClientPipe != null)
				{
					ClientPipe.Close();
				}
			}

			return nResult;
		}

		public int ChangeSetting(UInt32 command, string parameter)
		{
			var nResult = 0;
			// Only the exact string "True" maps to 1; "true", "1" or null all map to 0, so this
			// overload never throws on the parameter.
			var param = (parameter == "True") ? 1 : 0;
			using (var builder = new CMessageBuilder(command))
			{
				nResult = CallPipe(builder.Add((UInt32)param).ToArray());
			}

			return nResult;
		}

		public int ChangeSetting(uint command, uint parameter)
		{
			var result = 0;
			using (var builder = new CMessageBuilder(command))
			{
				result = CallPipe(builder.Add(parameter).ToArray());
			}

			return result;
		}

		/// <summary>
		/// For non-negative values this writes the same four bytes as the uint overload. Integer
		/// literals and int variables in SetHPDSetting bind to this overload.
		/// </summary>
		public int ChangeSetting(uint command, int parameter)
		{
			var result = 0;
			using (var builder = new CMessageBuilder(command))
			{
				result = CallPipe(builder.Add(parameter).ToArray());
			}

			return result;
		}

		public int ChangeModeSetting(uint command, string parameter, int modeid)
		{
			var nResult = 0;
			var param = (parameter == "True") ? 1 : 0;
			using (var builder = new CMessageBuilder(command))
			{
				// The message layout is command, mode ID, then flag. For modeid 2 and "True", the
				// twelve bytes carry the command, then 2, then 1.
				nResult = CallPipe(builder.Add((UInt32)modeid).Add((UInt32)param).ToArray());
			}

			return nResult;
		}

		public int ChangeBrowsingTime(uint command, string time)
		{
			var nResult = 0;
			using (var builder = new CMessageBuilder(command))
			{
				// The cast applies before the multiply, so the parsed value is converted to UInt32
				// and then multiplied by 60: "5" is sent as 300. Parsing happens outside
				// CallPipe's try, so a non-numeric string throws FormatException out of this
				// method.
				nResult = CallPipe(builder.Add((UInt32)Int32.Parse(time) * 60));
			}

			return nResult;
		}
	}
}
