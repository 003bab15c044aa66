namespace SolsaTec.Hardware;

// What the till prints through.
public interface IHardware
{
    int Print(PrintJob job);
}

public interface IDeviceEnumerator
{
    List<PrinterInfo> Printers();
    List<PortInfo> SerialPorts();
}
