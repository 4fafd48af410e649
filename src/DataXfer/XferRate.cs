namespace QUATELIN.DataXfer
{
	// progress of one file transfer: bytes done (read count) out of the file size
	public class XferRate
	{
		long			m_lngFileSize	= 0;
		long			m_lngReadCount	= 0;

		public void SetFileSize(long lngFileSize)
		{
			m_lngFileSize = lngFileSize;
		}

		public void SetReadCount(long lngReadCount)
		{
			m_lngReadCount = lngReadCount;
		}

		public long FileSize
		{
			get
			{
				return m_lngFileSize;
			}
		}

		public long ReadCount
		{
			get
			{
				return m_lngReadCount;
			}
		}
	}
}
