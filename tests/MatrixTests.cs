using Xunit;

public class MatrixTests
{
	// Port 9500 is fixed: one stand-in on 127.0.0.1 serves every test, which xunit runs one at a time.
	static MatrixTests()
	{
		new MatrixDevice("127.0.0.1");
	}

	/// <summary>
	/// xunit makes a new instance per test, so each test starts with its own unconnected Matrix.
	/// </summary>
	readonly Matrix matrix = new Matrix();

	Matrix.Error Connect()
	{
		return matrix.connect("127.0.0.1");
	}

	[Fact]
	public void ConnectAndDisconnect()
	{
		Assert.Equal(Matrix.Error.OK, Connect());
		matrix.disconnect();
		Assert.Equal(Matrix.Error.OK, Connect());
		matrix.disconnect();
	}

	[Fact]
	public void GetIdn()
	{
		string idn = null;
		Connect();
		Assert.Equal(Matrix.Error.OK, matrix.get_idn(ref idn));
		Assert.Equal("SH-SW Matrix stand-in\n", idn);
	}

	[Fact]
	public void CrosspointSetAndGet()
	{
		// Both start opposite to the expected result, so the asserts prove the reads assigned
		// them.
		bool set = false, unset = true;
		Connect();
		Assert.Equal(Matrix.Error.OK, matrix.crosspoint_clear());
		Assert.Equal(Matrix.Error.OK, matrix.crosspoint_set(2, 5, true));
		Assert.Equal(Matrix.Error.OK, matrix.crosspoint_get(2, 5, ref set));
		Assert.Equal(Matrix.Error.OK, matrix.crosspoint_get(5, 2, ref unset));
		Assert.True(set);
		Assert.False(unset);
		Assert.Equal(Matrix.Error.OK, matrix.crosspoint_set(2, 5, false));
		matrix.crosspoint_get(2, 5, ref set);
		Assert.False(set);
	}

	[Fact]
	public void CrosspointClear()
	{
		bool on = true;
		Connect();
		matrix.crosspoint_set(1, 1, true);
		Assert.Equal(Matrix.Error.OK, matrix.crosspoint_clear());
		matrix.crosspoint_get(1, 1, ref on);
		Assert.False(on);
	}

	[Fact]
	public void PinsSetAndGet()
	{
		string bits = null;
		Connect();
		Assert.Equal(Matrix.Error.OK, matrix.matrix_pins_set(10));
		Assert.Equal(Matrix.Error.OK, matrix.matrix_pins_get(ref bits));
		// Pins read back as uppercase hex without leading zeros: 10 gives "A", 255 gives "FF".
		Assert.Equal("A", bits);
		matrix.matrix_pins_set(255);
		Assert.Equal(Matrix.Error.OK, matrix.matrix_pins_get(ref bits));
		Assert.Equal("FF", bits);
	}

	[Fact]
	public void ErrorPaths()
	{
		bool on = false;
		Assert.Equal(Matrix.Error.INVALID_IP, matrix.connect("no.such.address"));
		Connect();
		Assert.Equal(Matrix.Error.CONNECTION_ACTIVE, Connect());
		Assert.Equal(Matrix.Error.INVALID_ARGUMENT, matrix.crosspoint_set(-1, 0, true));
		Assert.Equal(Matrix.Error.INVALID_ARGUMENT, matrix.crosspoint_get(0, -1, ref on));
		matrix.disconnect();
		Assert.Equal(Matrix.Error.NOT_CONNECTED, matrix.crosspoint_clear());
	}

	[Fact]
	public void FailedConnectCanBeRetried()
	{
		Assert.Equal(Matrix.Error.CONNECT_FAILED, matrix.connect("127.0.0.3"));
		Assert.Equal(Matrix.Error.OK, Connect());
	}

	[Fact]
	public void OtherDeviceIsRefused()
	{
		string idn = null;
		new MatrixDevice("127.0.0.2", "Other Device");
		Assert.Equal(Matrix.Error.INVALID_DEVICE, matrix.connect("127.0.0.2"));
		Assert.Equal(Matrix.Error.NOT_CONNECTED, matrix.get_idn(ref idn));
	}
}
