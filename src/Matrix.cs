/*
 * Controls a networked switching matrix through a text protocol over TCP on port 9500. Each public
 * call sends one newline-terminated ASCII command and reads the device's reply with a single
 * Receive into a 128-byte buffer. connect opens the socket and then runs verify, which sends the
 * identity query and keeps the connection only if the reply begins with the expected model string.
 * Every command needs a live socket and reports failures as Error values instead of throwing. Set
 * and clear commands expect the literal reply "Ok"; queries check the reply text themselves.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class Matrix
{
	public enum Error
	{
		OK,
		SOCKET,
		INVALID_IP,
		CONNECT_FAILED,
		INVALID_DEVICE,
		BUFFER_SIZE,
		INVALID_ANSWER,
		COMM_FAILED,
		MATRIX,
		INVALID_ARGUMENT,
		INVALID_NODE,
		CONNECTION_ACTIVE,
		NOT_CONNECTED
	};

	const int port = 9500;

	const string str_idn = "*idn?\n";
	const string str_matrix = "SH-SW Matrix";

	const string str_reset = "matrix:node reset\n";


// Connection

	Socket sock;

	/// <summary>
	/// A null sock means not connected, and every command method checks it first.
	/// </summary>
	public Matrix()
	{
		sock = null;
	}

	/// <summary>
	/// Closes the socket if the caller never called disconnect.
	/// </summary>
	~Matrix()
	{
		if (sock!=null)
			sock.Close();
	}

	byte[] StringToByteArray(string str)
	{
		return new ASCIIEncoding().GetBytes(str);
	}

	string ByteArrayToString(byte[] arr) 
	{
		return new ASCIIEncoding().GetString(arr);
	}

	public Matrix.Error connect(IPAddress ip)
	{
		// A second connect on an open instance is refused rather than replacing the socket.
		if (sock != null)
			return Error.CONNECTION_ACTIVE;

		IPEndPoint remoteEP;
		try
		{
			remoteEP = new IPEndPoint(ip, port);
			this.sock = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
		}
		catch(Exception)
		{
			return Error.SOCKET;
		}
		

		try
		{
			this.sock.Connect(remoteEP);
		}
		catch (Exception)
		{
			// Resetting sock to null lets the same instance try connect again after a failure.
			this.disconnect();
			return Error.CONNECT_FAILED;
		}

		Error error = this.verify();
		if (error != Error.OK)
			this.disconnect();

		return error;
	}

	public Matrix.Error connect(string ip)
	{
		IPAddress ip_parsed;
		try
		{
			ip_parsed = IPAddress.Parse(ip);
		}
		catch (Exception)
		{
			return Error.INVALID_IP;
		}

		return connect(ip_parsed);
	}

	/// <summary>
	/// Errors from Close are swallowed, so sock always ends up null.
	/// </summary>
	public void disconnect()
	{
		if (this.sock != null)
		{
			try
			{
				this.sock.Close();
			}
			catch (Exception)
			{

			}

			this.sock = null;
		}
	}

	/// <summary>
	/// Called by connect. It requires an established connection and checks the device identity.
	/// </summary>
	Error verify()
	{
		string idn = null;
		Error error;
	   

		if(this.sock == null)
			return Error.NOT_CONNECTED;

		if ((error = this.get_idn(ref idn)) != Error.OK)
			return error;

		try
		{
			// Only the first str_matrix.Length characters are compared, so extra text after the
			// model name still passes, while a shorter reply fails.
			if (String.Compare(idn, 0, Matrix.str_matrix, 0, Matrix.str_matrix.Length) != 0)
				return Error.INVALID_DEVICE;
		}
		catch (Exception)
		{
			return Error.INVALID_DEVICE;
		}

		return Error.OK;
	}

	public Matrix.Error get_idn(ref string idn)
	{
	    byte[] buffer = new byte[128];

		if(this.sock == null)
			return Error.NOT_CONNECTED;

		try
		{
			this.sock.Send(this.StringToByteArray(Matrix.str_idn));

			// One Receive is treated as the whole reply, so at most 128 bytes are kept, trimmed to
			// the count actually read.
			int bytesRead = this.sock.Receive(buffer);
			byte[] buffer_tmp = new byte[bytesRead];
			Array.Copy(buffer, buffer_tmp, bytesRead);
			buffer = buffer_tmp;

			idn = this.ByteArrayToString(buffer);
		}
		catch (Exception)
		{
			return Error.COMM_FAILED;
		}

		return Error.OK;
	}

	Error get_answer(ref string answer)
	{
		byte[] buffer = new byte[128];
 

		if(this.sock == null)
			return Error.NOT_CONNECTED;

		
		try
		{
			int bytesRead = this.sock.Receive(buffer);

			// Drops the last byte received, the reply terminator: a 3-byte "Ok" reply plus
			// terminator becomes "Ok". If zero bytes arrive, the negative array size throws and is
			// reported as COMM_FAILED.
			byte[] buffer_tmp = new byte[bytesRead - 1];
			Array.Copy(buffer, buffer_tmp, bytesRead - 1);
			buffer = buffer_tmp;
		}
		catch (Exception)
		{
			return Error.COMM_FAILED;
		}
	  

		try
		{
			answer = this.ByteArrayToString(buffer);
		}
		catch (Exception)
		{
			return Error.INVALID_ANSWER;
		}

		return Error.OK;
	}

	Error check_ok()
	{
		Error error;
		string answer = null;

		if(this.sock == null)
			return Error.NOT_CONNECTED;

		if ((error = this.get_answer(ref answer)) != Error.OK)
			return error;

		try
		{
			// The match is exact and case-sensitive, so "OK" or "Ok " are rejected.
			if (String.Compare(answer, "Ok") != 0)
				return Error.INVALID_ANSWER;
		}
		catch (Exception)
		{
			return Error.INVALID_ANSWER;
		}

		return Error.OK;
	}

	public Matrix.Error crosspoint_clear()
	{ 
		if(this.sock == null)
			return Error.NOT_CONNECTED;

		try
		{
			// Sending succeeds on its own, but the result depends on the device confirming with
			// "Ok".
			this.sock.Send(StringToByteArray(Matrix.str_reset));
		}
		catch (Exception)
		{
			return Error.COMM_FAILED;
		}

		return check_ok();
	}

	public Matrix.Error crosspoint_get(int x, int y, ref bool status)
	{
		string str;
		string str_answer = null;
		Error error;
		
		if(this.sock == null)
			return Error.NOT_CONNECTED;

		if((x < 0) || (y < 0))
			return Error.INVALID_ARGUMENT;

		// For x=2, y=5 this sends "matrix:node? (2|5)\n".
		str = "matrix:node? (" + x + "|" + y + ")\n";

		try
		{
			this.sock.Send(StringToByteArray(str));
		}
		catch (Exception)
		{
			return Error.COMM_FAILED;
		}

		if ((error = this.get_answer(ref str_answer)) != Error.OK)
			return error;

		// The reply must be exactly one character, '0' or '1'.
		if (str_answer.Length != 1)
			return Error.INVALID_ANSWER;

		switch (str_answer[0])
		{
			case '0':
				status = false;
				break;
			case '1':
				status = true;
				break;
			default:
				return Error.INVALID_ANSWER;
		}

		return Error.OK;
	}

	public Matrix.Error crosspoint_set(int x, int y, bool status)
	{
		string str;

		if(this.sock == null)
			return Error.NOT_CONNECTED;

		if((x < 0) || (y < 0))
			return Error.INVALID_ARGUMENT;

		// For crosspoint_set(3, 4, true) the command is "matrix:node 1 (3|4)\n".
		str = "matrix:node ";
		if (status == true) str += "1"; else str += "0";
		str += " (" + x + "|" + y + ")\n";

		try
		{
			this.sock.Send(StringToByteArray(str));
		}
		catch (Exception)
		{
			return Error.COMM_FAILED;
		}

		return check_ok();
	}

	public Matrix.Error matrix_pins_set(int bits)
	{
		string str;
		// Uppercase hex with no prefix: 255 gives "FF", and -1 gives "FFFFFFFF".
		string str_bits = bits.ToString("X");

		if(this.sock == null)
			return Error.NOT_CONNECTED;

		str = "matrix:pin " + str_bits + "\n";

		try
		{
			this.sock.Send(StringToByteArray(str));
		}
		catch (Exception)
		{
			return Error.COMM_FAILED;
		}

		return check_ok();
	}

	public Matrix.Error matrix_pins_get(ref string bits)
	{
		string str;
		string str_answer = null;
		Error error;

		if(this.sock == null)
			return Error.NOT_CONNECTED;

		str = "matrix:pins?\n";

		try
		{
			this.sock.Send(StringToByteArray(str));
		}
		catch (Exception)
		{
			return Error.COMM_FAILED;
		}

		if ((error = this.get_answer(ref str_answer)) != Error.OK)
			return error;

		// The pin state returns as the device's hex reply, one or more characters, e.g. "FF".
		if (str_answer.Length == 0)
			return Error.INVALID_ANSWER;

		// The reply is returned as raw text, not parsed into a number.
		bits = str_answer;

		return Error.OK;
	}


}
