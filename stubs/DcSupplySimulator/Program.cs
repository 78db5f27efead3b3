// Stand-in for the DC power supply: a Modbus RTU slave on a serial line (a pseudo-terminal here).
// Usage: DcSupplySimulator <serial port path> [modbus|br]   (modbus serves ModbusDcService's map, br BrDcModbusService's)
using System.IO.Ports;
using DcSupplySimulator;

var model = args.Length > 1 && args[1] == "br" ? SupplyModel.BrDc : SupplyModel.ModbusDc;
Console.WriteLine($"DC supply stand-in ({model}), slave address {DcSupply.Address}, on {args[0]}");
using var port = new SerialPort(args[0]);
port.Open();
new DcSupply(model).Serve(port, CancellationToken.None);
