/*
 * Plain mutable record of one device with no logic: name, port, the power parameters Kp, Ki, Kd
 * and MaxPower, a connection flag and the last response text.
 */
namespace ReworkPro
{
    public class Device
    {
        //Basic info
        public string Name { get; set; } = "";
        public string PortName { get; set; } = "";

        //Power parameters
        public decimal Kp { get; set; }
        public decimal Ki { get; set; }
        public decimal Kd { get; set; }
        public int MaxPower { get; set; }

        //Set Values
        public bool Connected { get; set; } = false;

        //Query values
        public string LastResponse { get; set; } = "";
    }
}
