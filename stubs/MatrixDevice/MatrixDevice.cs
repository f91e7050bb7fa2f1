// Stand-in for the network crosspoint switch matrix device, which these machines lack. It keeps
// which crosspoints are on and the pin bits, and answers only the commands that src/Matrix.cs sends.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

public class MatrixDevice
{
	readonly string idn;
	readonly TcpListener listener;
	readonly HashSet<(int, int)> nodes = new();
	int pins;

	public MatrixDevice(string address, string idn = "SH-SW Matrix stand-in")
	{
		this.idn = idn;
		listener = new TcpListener(IPAddress.Parse(address), 9500);
		listener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	static void Main(string[] args)
	{
		new MatrixDevice(args.Length > 0 ? args[0] : "127.0.0.1");
		Thread.Sleep(Timeout.Infinite);
	}

	void Serve()
	{
		while (true)
		{
			var client = listener.AcceptTcpClient();
			new Thread(() => Talk(client)) { IsBackground = true }.Start();
		}
	}

	void Talk(TcpClient client)
	{
		using (client)
		{
			var stream = client.GetStream();
			var reader = new StreamReader(stream);
			var writer = new StreamWriter(stream) { AutoFlush = true };
			string line;
			while ((line = reader.ReadLine()) != null)
				writer.Write(Answer(line) + "\n");
		}
	}

	string Answer(string command)
	{
		lock (nodes)
		{
			if (command == "*idn?")
				return idn;
			if (command == "matrix:node reset")
			{
				nodes.Clear();
				return "Ok";
			}
			if (command == "matrix:pins?")
				return pins.ToString("X");

			var node = Regex.Match(command, @"^matrix:node(\?| 0| 1) \((\d+)\|(\d+)\)$");
			if (node.Success)
			{
				var xy = (int.Parse(node.Groups[2].Value), int.Parse(node.Groups[3].Value));
				if (node.Groups[1].Value == "?")
					return nodes.Contains(xy) ? "1" : "0";
				if (node.Groups[1].Value == " 1")
					nodes.Add(xy);
				else
					nodes.Remove(xy);
				return "Ok";
			}

			var pin = Regex.Match(command, "^matrix:pin ([0-9A-F]{1,8})$");
			if (pin.Success)
			{
				pins = int.Parse(pin.Groups[1].Value, NumberStyles.HexNumber);
				return "Ok";
			}
			return "Error: unknown command";
		}
	}
}
