using System;
using System.Text;
using System.Net.Sockets;

namespace Renronia.SocketServices
{
	/// <summary>
	/// A base TCP client class to send data to a host and receive the response.
	/// The response is received synchronously.
	/// </summary>
	public class SocketServicesClient
	{
		/// <summary>
		/// Sends data synchronously to a specified ipaddress/port then receives the response in a synchronous operation.
		/// </summary>
		/// <param name="DataTx">Data to be sent to the host.</param>
		/// <param name="ipaddress">IP address of the host to TCP connect to.</param>
		/// <param name="port">Port number of the host to TCP connect to.</param>
		/// <param name="timeoutMilliseconds">The send/receive timeout value to be set on the client</param>
		/// <param name="receiveMessageBufferSize">The buffer size in bytes.</param>
		/// <returns>Data received in response</returns>
		public static string SendData(string DataTx, string ipaddress, int port, int timeoutMilliseconds, int receiveMessageBufferSize)
		{
			// One timeout value is used for both send and receive.
			return SendData(DataTx, ipaddress, port, timeoutMilliseconds, timeoutMilliseconds, receiveMessageBufferSize);
		}


		/// <summary>
		/// Sends data synchronously to a specified ipaddress/port then receives the response in a synchronous operation.
		/// </summary>
		/// <param name="DataTx">Data to be sent to the host.</param>
		/// <param name="ipaddress">IP address of the host to TCP connect to.</param>
		/// <param name="port">Port number of the host to TCP connect to.</param>
		/// <param name="sendTimeoutMilliseconds">The send timeout value to be set on the client</param>
		/// <param name="receiveTimeoutMilliseconds">The receive timeout value to be set on the client</param>
		/// <param name="receiveMessageBufferSize">The buffer size in bytes.</param>
		/// <returns>Data received in response</returns>
		public static string SendData(string DataTx, string ipaddress, int port, int sendTimeoutMilliseconds, int receiveTimeoutMilliseconds, int receiveMessageBufferSize)
		{
			// ASCII encoding turns any non-ASCII character into '?'.
			byte[]  bytesSent = Encoding.ASCII.GetBytes(DataTx);
			Byte[]  bytesReceived = new Byte[receiveMessageBufferSize];

			// The socket is IPv4 only.
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //Tunnel to the listerer
			s.Connect(ipaddress, port); //ensures return results

			try {
				s.Blocking = true;
				// Timeouts are set after connecting, so they do not limit Connect. An expired send
				// or receive throws SocketException.
				s.ReceiveTimeout = receiveTimeoutMilliseconds;
				s.SendTimeout = sendTimeoutMilliseconds;
			
				s.Send(bytesSent);
				// A single Receive is made and its byte count is not kept. The reply is whatever
				// that call returned, at most receiveMessageBufferSize bytes, and the rest of the
				// buffer stays zero.
				s.Receive(bytesReceived); //Gets buffer size
			} finally {
				// Closing in finally releases the socket even when Send or Receive throws.
				s.Close();
			}

			string message = Encoding.ASCII.GetString(bytesReceived);  //data is in a string format with ASCII characters
			// Removing NULs strips the unused zero tail of the buffer. For example, a 4-byte reply
			// in a 1024-byte buffer drops 1020 zeros. Any NULs the host sent are removed as well.
			return message.Replace("\0", "");
		}

		/// <summary>
		/// Performs a "fire and forget" data send operation.  Does not wait for a response from the host prior to exiting.
		/// </summary>
		/// <param name="DataTx">The data to be sent to the host. Data element maximum sized set by the software's configuration.</param>
		/// <param name="ipaddress">The IP address of the host to receive the data.</param>
		/// <param name="port">The port number of the host to connect for transmission.</param>
		/// <returns>Returns the open socket so the caller can decide if they want to close it.</returns>
		public static Socket SendData(string DataTx, string ipaddress, int port, int sendTimeoutMilliseconds)
		{
			// The socket is returned open, and the caller owns it and must close it. No receive
			// timeout is set.
			byte[]  bytesSent = Encoding.ASCII.GetBytes(DataTx);
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //Tunnel to the listerer
			s.Connect(ipaddress, port); //ensures return results

			s.Blocking = true;
			s.SendTimeout = sendTimeoutMilliseconds;
			s.Send(bytesSent);

			return s;
		}



		/// <summary>
		/// Sends synchronously the data to a specified ipaddress/port then receives the response in a synchronous operation.
		/// </summary>
		/// <param name="DataTx">Data to be sent to the host.</param>
		/// <param name="ipaddress">IP address of the host to TCP connect to.</param>
		/// <param name="port">Port number of the host to TCP connect to.</param>
		/// <param name="timeoutMilliseconds">The send/receive timeout value to be set on the client</param>
		/// <param name="receiveMessageBufferSize">The buffer size in bytes.</param>
		/// <returns>Data received in response</returns>
		public static string SendMessage(string DataTx, string ipaddress, int port, int timeoutMilliseconds, int receiveMessageBufferSize)
		{
			return SendMessage(DataTx, ipaddress, port, timeoutMilliseconds, timeoutMilliseconds, receiveMessageBufferSize);
		}


		/// <summary>
		/// Sends data synchronously to a specified ipaddress/port then receives the response in a synchronous operation.
		/// </summary>
		/// <param name="DataTx">Data to be sent to the host.</param>
		/// <param name="ipaddress">IP address of the host to TCP connect to.</param>
		/// <param name="port">Port number of the host to TCP connect to.</param>
		/// <param name="sendTimeoutMilliseconds">The send timeout value to be set on the client</param>
		/// <param name="receiveTimeoutMilliseconds">The receive timeout value to be set on the client</param>
		/// <param name="receiveMessageBufferSize">The buffer size in bytes.</param>
		/// <returns>Data received in response</returns>
		public static string SendMessage(string DataTx, string ipaddress, int port, int sendTimeoutMilliseconds, int receiveTimeoutMilliseconds, int receiveMessageBufferSize)
		{
			// CR and LF inside the text become spaces so the trailing CRLF is the only line break.
			// For example, "a\r\nb" is sent as "a  b\r\n". A CRLF is always appended.
			string message = DataTx.Replace('\r', ' ');
			message = message.Replace('\n', ' ');
			message += "\r\n";
			return SocketServicesClient.SendData(message, ipaddress, port, sendTimeoutMilliseconds, receiveTimeoutMilliseconds, receiveMessageBufferSize);
		}



		/// <summary>
		/// Sends a "fire and forget" transmission to the specified ipaddress and port.
		/// Message transmission wrapping <CR><LF> delimiters will automatically be added if not already part of the message to be transmitted.
		/// </summary>
		/// <param name="DataTx">The data to be sent to the host. Data element maximum sized set by the software's configuration.</param>
		/// <param name="ipaddress">The IP address of the host to receive the data.</param>
		/// <param name="port">The port number of the host to connect for transmission.</param>
		/// <returns>Returns the open socket so the caller can decide if they want to close it.</returns>
		public static Socket SendMessage(string DataTx, string ipaddress, int port, int sendTimeoutMilliseconds)
		{

			// Same line handling as the receiving overload. The returned socket is still open.
			string message = DataTx.Replace('\r', ' ');
			message = message.Replace('\n', ' ');
			message += "\r\n";
			return SocketServicesClient.SendData(message, ipaddress, port, sendTimeoutMilliseconds);
		}
	}
}
