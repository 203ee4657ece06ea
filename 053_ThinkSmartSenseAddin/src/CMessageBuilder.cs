/*
 * Builds a binary request in a MemoryStream through a BinaryWriter. The constructor writes a
 * command ID, and each Add appends one 32-bit value as four little-endian bytes, in call order.
 * Add returns the builder so calls can chain, and ToArray flushes the writer and copies out the
 * bytes.
 */
using System;
using System.IO;

namespace ThinkSmartSenseAddin
{
	/// <summary>
	/// The message builder
	/// </summary>
	class CMessageBuilder : IDisposable
	{
		private MemoryStream m_stream;
		private BinaryWriter m_writer;
		private bool disposed = false;// To detect redundant calls

		public CMessageBuilder(UInt32 cmdID)
		{
			this.m_stream = new System.IO.MemoryStream();
			this.m_writer = new System.IO.BinaryWriter(this.m_stream);

			// The command ID is written before any Add, so it always occupies the first four
			// bytes.
			Add(cmdID);
		}

		~CMessageBuilder()
		{
			Dispose(false);
		}

		// Add unsigned int. 
		public CMessageBuilder Add(UInt32 ui)
		{
			this.m_writer.Write(ui);
			return this;
		}
		
		// Add signed int. 
		public CMessageBuilder Add(Int32 i)
		{
			this.m_writer.Write(i);
			return this;
		}

		public byte[] ToArray()
		{
			this.m_writer.Flush();
			return this.m_stream.ToArray();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Dispose managed resources.
					if(this.m_stream != null)
					{
						this.m_stream.Close();
					}
					if(this.m_writer != null)
					{
						this.m_writer.Close();
					}
				}

				// Note disposing has been done.
				disposed = true;
			}
		}
	}
}
