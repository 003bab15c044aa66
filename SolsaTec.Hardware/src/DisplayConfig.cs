/*
 * Serial pole display settings: port, speed, command set, character grid and welcome text.
 */
namespace SolsaTec.Hardware;

public sealed class DisplayConfig
{
    public string Port = "COM1";
    public int Baud = 9600;
    public string Cmd = "epson";      // epson | clear | hex
    public int Cols = 20;
    public int Rows = 2;
    public bool AsciiOnly = true;
    public string Welcome = "";
}
