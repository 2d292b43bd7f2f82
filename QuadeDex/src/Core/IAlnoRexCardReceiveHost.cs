using System.Net.Sockets;
using QuadeDex.Data;

namespace QuadeDex.Core
{
	public interface IAlnoRexCardReceiveHost
	{
		MobiCardData CurrentMobiCardData { get; set; }
		string AppName { get; }
		void RegisterThread(AlnoRexCardReceiveThread thread);
		void PostOutPut(TcpClient tcpClient, string response);
		void AddAlnoRexCardTransferTag(AlnoRexCardTransferTag tag);
		void RemoveAlnoRexCardTransferTag(string filesignature);
		AlnoRexCardTransferTag GetAlnoRexCardTransferTag(string filesignature);
	}
}
