/*
 * Sends one numeric command to the cooling service over a local named pipe and returns the
 * service's reply. The properties hold fixed command codes grouped by feature, with the AC and DC
 * power-mode codes in the 500 to 509 range. ChangeITSsetting accepts any uint, opens a fresh
 * connection for each call and closes it afterwards, so no state carries over between calls.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace ThinkSmartSenseAddin
{
    public class IntelligentCoolingPipe
    {
        public uint ITS_SETTING_ENABLE_DISPATHER { get; } = 10;
        public uint ITS_SETTING_DISABLE_DISPATHER { get; } = 11;

        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_EFFICIENCY_OPTIMIZER { get; } = 20;
        public uint ITS_NAMEDPIPE_COMMAND_DISABLE_EFFICIENCY_OPTIMIZER { get; } = 21;

        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_BGPOWER { get; } = 22;
        public uint ITS_NAMEDPIPE_COMMAND_DISABLE_BGPOWER { get; } = 23;

        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_AC_COOL { get; } = 500;
        public uint ITS_NAMEDPIPE_COMMAND_DISABLE_AC_COOL { get; } = 501;
        public uint ITS_NAMEDPIPE_COMMAND_ENBALE_AC_ECO { get; } = 502;
        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_AC_BALANCED { get; } = 503;
        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_AC_PERFORMANCE { get; } = 504;
        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_DC_COOL { get; } = 505;
        public uint ITS_NAMEDPIPE_COMMAND_DISABLE_DC_COOL { get; } = 506;
        public uint ITS_NAMEDPIPE_COMMAND_ENBALE_DC_ECO { get; } = 507;
        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_DC_BALANCED { get; } = 508;
        public uint ITS_NAMEDPIPE_COMMAND_ENABLE_DC_PERFORMANCE { get; } = 509;

        public int ChangeITSsetting(uint command)
        {
            NamedPipeClientStream pipeStream = null;
            int result = 0;
            try
            {
                pipeStream = new NamedPipeClientStream(".", "com.evritra.its.pipe.setting", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Anonymous);
                // Connect waits up to 3000 ms. A timeout or a missing server throws, and the catch
                // then makes the method return 0.
                pipeStream.Connect(3000);
                var streamWriter = new BinaryWriter(pipeStream);
                // BinaryWriter sends the uint as four little-endian bytes, so 500 goes out as F4
                // 01 00 00.
                streamWriter.Write(command);

                streamWriter.Flush();
                var streamReader = new BinaryReader(pipeStream);
                // BinaryReader.Read decodes one character of the reply and returns its code, or -1
                // if the server closes the pipe without answering.
                result = streamReader.Read();
            }
            catch(System.Exception)
            {
                //do nothing
            }
            finally
            {
                if (pipeStream != null)
                    pipeStream.Close();
            }
            return result;
        }
    }
}
