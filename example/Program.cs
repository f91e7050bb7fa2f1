// The library's example: drives a matrix device at the IP address given as the argument.
using System;

var matrix = new Matrix();
string idn = null, pins = null;
// Both start opposite to the expected result, so the printed values show what the two
// crosspoint_get calls wrote back.
bool set = false, unset = true;

// With no argument, args[0] throws before anything is printed.
Console.WriteLine("connect: " + matrix.connect(args[0]));
// The ?. keeps the line printing if idn stays null, and TrimEnd drops the newline that ends the
// reply.
Console.WriteLine("get_idn: " + matrix.get_idn(ref idn) + " " + idn?.TrimEnd());
Console.WriteLine("crosspoint_clear: " + matrix.crosspoint_clear());
Console.WriteLine("crosspoint_set (2|5) on: " + matrix.crosspoint_set(2, 5, true));
Console.WriteLine("crosspoint_get (2|5): " + matrix.crosspoint_get(2, 5, ref set) + " " + set);
Console.WriteLine("crosspoint_get (5|2): " + matrix.crosspoint_get(5, 2, ref unset) + " " + unset);
Console.WriteLine("matrix_pins_set 10: " + matrix.matrix_pins_set(10));
Console.WriteLine("matrix_pins_get: " + matrix.matrix_pins_get(ref pins) + " " + pins);
matrix.disconnect();
Console.WriteLine("disconnected");
