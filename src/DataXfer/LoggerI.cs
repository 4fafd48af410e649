/*
 * One-method log sink; the console program prints each message.
 */
namespace QUATELIN.DataXfer
{
	public interface LoggerI
	{
		void WriteLog(string sMessage);
	}
}
